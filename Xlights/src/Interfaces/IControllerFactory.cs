using System;
using System.Collections.Generic;

namespace Xlights
{
    /// <summary>
    /// Entry point of a controller plug-in; the host finds implementations by this interface's
    /// full name and creates them through their parameterless constructor.
    /// </summary>
    public interface IControllerFactory
    {
        IController CreateController(IControllerConnectionMetadata connectionInfo);
        IControllerChannelMetadata CreateControllerChannelMetadata();
        IControllerConnectionMetadata CreateControllerMetadata();
        IEnumerable<Type> GetControllerLightMetadataTypes();
        IControllerLightMetadata CreateControllerLightMetadata(Type t);
        string DisplayName { get; }
        bool IsValidConnection(IControllerConnectionMetadata connectionInfo);
    }
}
