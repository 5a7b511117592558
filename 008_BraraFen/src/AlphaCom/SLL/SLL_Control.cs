using System.Windows.Controls;

namespace BraraFen.AlphaCom.SLL
{
    /// <summary>
    /// Editor for sending commands over an SLL link. Only its constructor is declared so far; the
    /// editor itself is not written yet.
    /// </summary>
    public partial class SLL_Control : UserControl
    {
        private readonly AlphaNetSLL _alphaNetSLL;

        public SLL_Control(AlphaNetSLL alphaNetSLL)
        {
            _alphaNetSLL = alphaNetSLL;
        }
    }
}
