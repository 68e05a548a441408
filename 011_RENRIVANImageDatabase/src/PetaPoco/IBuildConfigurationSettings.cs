/*
 * Declares storing a setting by key and reading it back through callbacks.
 */
using System;

namespace PetaPoco
{
    public interface IBuildConfigurationSettings
    {

        void SetSetting(string key, object value);

        void TryGetSetting<T>(string key, Action<T> setSetting, Action onFail = null);
    }

}
