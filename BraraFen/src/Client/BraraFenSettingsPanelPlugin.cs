using System;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The plug-in's page in the client's settings. It is registered with its id and
    /// name only; it adds no content of its own.
    /// </summary>
    public class BraraFenSettingsPanelPlugin : SettingsPanelPlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenSettingsPanel;

        public override string Name => "Selrevel Call Handler";

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
