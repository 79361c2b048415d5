using System;
using System.ComponentModel;

namespace Xlights
{
    /// <summary>
    /// A connected controller that switches the real lights. IsAvailable raises PropertyChanged
    /// when the connection comes or goes.
    /// </summary>
    public interface IController : INotifyPropertyChanged, IDisposable
    {
        void SetChannel(IControllerChannelMetadata channelMetadata, bool powerOn, TimeSpan duration, IControllerLightMetadata metadata);
        void Clear();
        bool IsAvailable { get; }
    }
}
