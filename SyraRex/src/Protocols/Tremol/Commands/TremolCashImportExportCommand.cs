/*
 * Tremol command 0x3B that records a cash amount together with operator credentials, a fixed
 * payment type and print flag, and an optional note.
 */
using System.Globalization;

namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolCashImportExportCommand : TremolCommand
    {
        private string operatorId;
        private string operatorPassword;
        private readonly string note;
        private double amount;

        public TremolCashImportExportCommand(TremolProtocol protocol, double amount, string operatorId, string operatorPassword, string note) : base(protocol)
        {
            this.operatorId = operatorId;
            this.operatorPassword = operatorPassword;
            this.amount = amount;
            this.note = note;
        }

        public override string Name
        {
            get { return "tremol-import-export"; }
        }

        public override string GetData()
        {
            // Uses invariant culture with two decimals, so 12.5 becomes 12.50 whatever the
            // machine's locale.
            string formattedAmount = string.Format(CultureInfo.InvariantCulture, "{0:F2}", amount);

            int paymentType = 0; int printAvailability = 1;

            // A $ rather than a semicolon separates amount and print flag, giving for example
            // id;pass;0;12.50$1.
            string data = string.Format("{0};{1};{2};{3}${4}", operatorId, operatorPassword, paymentType, formattedAmount, printAvailability);
            
            // The note field and its leading semicolon are sent only when note is neither null nor
            // empty.
            if (!string.IsNullOrEmpty(note))
            {
                return data + ";" + note;
            }

            return data;
        }

        public override byte GetCode()
        {
            return 0x3B;
        }
    }
}
