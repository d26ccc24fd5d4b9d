// Stand-in for the DNN platform (assembly DotNetNuke), which no registry serves: module messages and
// the label control of a module's settings form.
using System.Web;
using System.Web.UI;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Services.Localization;

namespace DotNetNuke.UI.Skins
{
    public static class Skin
    {
        /// <summary>
        /// Shows the message in the module control, after its own controls, so that their view state
        /// keeps its places.
        /// </summary>
        public static void AddModuleMessage(Control control, string message, Controls.ModuleMessage.ModuleMessageType moduleMessageType)
        {
            control.Controls.Add(new LiteralControl("<div class=\"dnnModuleMessage " + moduleMessageType + "\">" + HttpUtility.HtmlEncode(message) + "</div>"));
        }
    }
}

namespace DotNetNuke.UI.Skins.Controls
{
    public class ModuleMessage
    {
        public enum ModuleMessageType
        {
            GreenSuccess,
            YellowWarning,
            RedError
        }
    }
}

namespace DotNetNuke.UI.UserControls
{
    /// <summary>
    /// A field label: ResourceKey + ".Text" from the module's resource file, for the control named by
    /// ControlName.
    /// </summary>
    public class LabelControl : UserControl
    {
        public string ResourceKey { get; set; }
        public string ControlName { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            Control parent = Parent;
            while (parent != null && !(parent is PortalModuleBase))
            {
                parent = parent.Parent;
            }
            string text = parent == null ? null : Localization.GetString(ResourceKey, ((PortalModuleBase)parent).LocalResourceFile);
            Control target = string.IsNullOrEmpty(ControlName) ? null : NamingContainer.FindControl(ControlName);
            if (target != null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.For, target.ClientID);
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Label);
            writer.WriteEncodedText(text ?? ResourceKey ?? string.Empty);
            writer.RenderEndTag();
        }
    }
}
