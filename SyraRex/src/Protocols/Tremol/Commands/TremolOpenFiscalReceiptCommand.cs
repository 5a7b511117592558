/*
 * Tremol command 0x30 that opens a fiscal receipt for an operator. It sends the credentials, fixed
 * sale, receipt and VAT flags, and unp. Any reply text is reduced to OK.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolOpenFiscalReceiptCommand : TremolCommand
    {
        private string operatorNumber;
        private string operatorPassword;
        private string unp;

        public TremolOpenFiscalReceiptCommand(TremolProtocol protocol, int operatorNumber,
            string operatorPassword, string unp) : base(protocol)
        {
            // Kept as text because it is only used for formatting.
            this.operatorNumber = operatorNumber.ToString();
            this.operatorPassword = operatorPassword;
            this.unp = unp;
        }

        public override string Name
        {
            get { return "tremol-open-fiscal-receipt"; }
        }

        public override string GetData()
        {
            int saleType = 0;
            int receiptType = 1;
            int printVAT = 0;
            // The unp follows a $ rather than a semicolon, so operator 1 with an empty unp, as
            // OpenOldFiscalReceipt sends, gives 1;pass;0;1;0$.
            return string.Format("{0};{1};{2};{3};{4}${5}", operatorNumber, operatorPassword, saleType, receiptType, printVAT, unp);
        }

        protected override string DeserializeMessageCore(string textResponse)
        {
            return "OK";
        }

        public override byte GetCode()
        {
            return 0x30;
        }
    }
}
