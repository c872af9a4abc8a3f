using System.Collections.Generic;
using WebInstaller.Model;

namespace WebInstaller.Messages
{
    /// <summary>
    /// Switches the page shown in the main window.
    /// </summary>
    public class ChangePageMessage
    {
        public ChangePageMessage(Page page)
        {
            this.Page = (int)page;
        }

        /// <summary>
        /// The index of the page in the main window's page host.
        /// </summary>
        public int Page { get; }
    }

    /// <summary>
    /// Turns package mode on or off for every component.
    /// </summary>
    public class SetPackageModeMessage
    {
        public SetPackageModeMessage(bool packageMode)
        {
            this.PackageMode = packageMode;
        }

        public bool PackageMode { get; }
    }

    /// <summary>
    /// Sent by a component when its selection changes.
    /// </summary>
    public class SelectComponentMessage
    {
        public SelectComponentMessage(Component component)
        {
            this.Component = component;
        }

        public Component Component { get; }
    }

    /// <summary>
    /// Carries a text: a popup text, a flow direction ("rtl" or "ltr") or a title.
    /// </summary>
    public abstract class TextMessage
    {
        protected TextMessage(string message)
        {
            this.Message = message;
        }

        public string Message { get; }
    }

    public class PopupMessage : TextMessage
    {
        public PopupMessage(string message) : base(message) { }
    }

    public class ChangeFlowMessage : TextMessage
    {
        public ChangeFlowMessage(string message) : base(message) { }
    }

    public class GetTitleMessage : TextMessage
    {
        public GetTitleMessage(string message) : base(message) { }
    }

    /// <summary>
    /// Carries the selected device models to the next page.
    /// </summary>
    public abstract class ModelsMessage
    {
        protected ModelsMessage(IEnumerable<DeviceModel> models)
        {
            this.Models = models;
        }

        public IEnumerable<DeviceModel> Models { get; }
    }

    public class RetrieveComponentsMessage : ModelsMessage
    {
        public RetrieveComponentsMessage(IEnumerable<DeviceModel> models) : base(models) { }
    }

    public class RetrieveUtilitiesMessage : ModelsMessage
    {
        public RetrieveUtilitiesMessage(IEnumerable<DeviceModel> models) : base(models) { }
    }

    /// <summary>
    /// Adds a device chosen in the "add custom device" dialog to the device list.
    /// </summary>
    public class AddCustomDeviceMessage
    {
        public AddCustomDeviceMessage(DeviceModel deviceModel)
        {
            this.DeviceModel = deviceModel;
        }

        public DeviceModel DeviceModel { get; }
    }

    /// <summary>
    /// Carries the selected components to the page that works on them.
    /// </summary>
    public abstract class ComponentsMessage
    {
        protected ComponentsMessage(IEnumerable<Component> components)
        {
            this.Components = components;
        }

        public IEnumerable<Component> Components { get; }
    }

    public class InstallComponentsMessage : ComponentsMessage
    {
        public InstallComponentsMessage(IEnumerable<Component> components) : base(components) { }
    }

    public class PackageComponentsMessage : ComponentsMessage
    {
        public PackageComponentsMessage(IEnumerable<Component> components) : base(components) { }
    }

    public class UninstallMessage : ComponentsMessage
    {
        public UninstallMessage(IEnumerable<Component> components) : base(components) { }
    }

    public class ConfigureDevicesMessage : ComponentsMessage
    {
        public ConfigureDevicesMessage(IEnumerable<Component> components) : base(components) { }
    }

    public class ConnectDeviceMessage : ComponentsMessage
    {
        public ConnectDeviceMessage(IEnumerable<Component> components, bool isConfigurable) : base(components)
        {
            this.IsConfigurable = isConfigurable;
        }

        public bool IsConfigurable { get; }
    }

    /// <summary>
    /// Carries the selected utilities to the preparation page.
    /// </summary>
    public class PrepareUtilitiesMessage
    {
        public PrepareUtilitiesMessage(IEnumerable<Utility> utilities)
        {
            this.Utilities = utilities;
        }

        public IEnumerable<Utility> Utilities { get; }
    }
}
