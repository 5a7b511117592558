using System;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The plug-in's page in the client's settings. Only its identity is declared so far.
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
