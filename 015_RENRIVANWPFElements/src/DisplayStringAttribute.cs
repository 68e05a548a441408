/*
 * Marks a field with display text passed to the constructor; the parameterless constructor leaves
 * Value null, and a ResourceKey can be set instead.
 */
using System;

namespace RENRIVAN.WPFElements
{
   [AttributeUsage(AttributeTargets.Field)]
   public sealed class DisplayStringAttribute : Attribute
   {
      private readonly string value;

      public DisplayStringAttribute(string v)
      {
         this.value = v;
      }

      public DisplayStringAttribute()
      {
      }

      public string Value
      {
         get { return value; }
      }

      public string ResourceKey { get; set; }
   }
}
