using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    /// <summary>
    /// A channel type together with the option that tells its variants apart, as a frame looks its
    /// channels up.
    /// </summary>
    public struct ChannelWithOption
    {
        public Channels Channel { get; }

        public ChannelOptions Option { get; }

        public ChannelWithOption(Channels channel, ChannelOptions option)
        {
            Channel = channel;
            Option = option;
        }
    }
}
