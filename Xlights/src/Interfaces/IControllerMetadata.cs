using System;

namespace Xlights
{
    /// <summary>
    /// How to reach a controller (device, port); edited in the property grid.
    /// </summary>
    public interface IControllerConnectionMetadata
    {
    }

    /// <summary>
    /// Where one channel's light sits on the controller.
    /// </summary>
    public interface IControllerChannelMetadata : ICloneable
    {
    }

    /// <summary>
    /// Settings of one channel item's light; LightSimulator is a LightSimulatorBase type that
    /// colours the drawn light while the item plays, or null.
    /// </summary>
    public interface IControllerLightMetadata : ICloneable
    {
        Type LightSimulator { get; }
    }
}
