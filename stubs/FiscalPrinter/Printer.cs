// Stand-in for a fiscal printer's own state and answers: identity (name, serial number, fiscal
// memory number), clock, document counter, open fiscal / non-fiscal receipt, receipt total, cash
// in the drawer. Each protocol family gets the answers its commands read, in its own field layout.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FiscalPrinter
{
    public class Printer
    {
        public static readonly Encoding Encoding;

        static Printer()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding = Encoding.GetEncoding("windows-1251");
        }

        private const string ClockFormat = "dd-MM-yy HH:mm:ss";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private readonly string family;
        public string Name;
        public string Serial;
        public string FmNumber;

        private TimeSpan clockOffset = TimeSpan.Zero;
        private int lastDocument;
        private int receiptsSinceZ;
        private int fiscalReceiptsSinceZ;
        private int zReports;
        private bool fiscalOpen;
        private bool nonFiscalOpen;
        private int items;
        private decimal total;
        private decimal dayTotal;
        private decimal cash;
        private decimal cashIn;
        private decimal cashOut;

        public Printer(string family)
        {
            this.family = family;
        }

        private DateTime Now => DateTime.Now + clockOffset;

        public Answer Answer(Frame frame)
        {
            string data = Encoding.GetString(frame.Data);
            Answer answer;
            switch (family)
            {
                case "xdatecs":
                    answer = XDatecs(frame.Code, data);
                    break;
                case "tremol":
                    answer = Tremol(frame.Code, data);
                    break;
                default:
                    answer = Datecs(frame.Code, data);
                    break;
            }
            answer.FiscalOpen = fiscalOpen;
            answer.NonFiscalOpen = nonFiscalOpen;
            return answer;
        }

        private static Answer Ok(string data = "") => new Answer { Data = data };

        private static Answer Refuse(Refusal refusal = Refusal.NotAllowed) => new Answer { Data = "", Refusal = refusal };

        /// <summary>Datecs, Daisy and Eltrade: comma-separated fields.</summary>
        private Answer Datecs(int code, string data)
        {
            switch (code)
            {
                case 0x5A: // diagnostics: name, firmware revision, date, time, checksum, switches, serial, FM
                    // Firmware revision, date, time, checksum and switches are fixed text in this
                    // stub, whatever the printer's state. A real printer reports its own values in
                    // these fields.
                    return Ok($"{Name} 1.00BG 01JAN24 1200 A1B2 00000000 {Serial} {FmNumber}");
                case 0x3E:
                    return Ok(Now.ToString(ClockFormat, Invariant));
                case 0x3D:
                    return SetClock(data);
                case 0x71:
                    return Ok(lastDocument.ToString("D7"));
                case 0x30: // open fiscal receipt (Daisy: also refund)
                case 0x2E: // open refund receipt
                case 0x90: // Eltrade: open fiscal or refund receipt
                    return OpenFiscal() ? Ok($"{receiptsSinceZ + 1},{fiscalReceiptsSinceZ + 1}") : Refuse();
                case 0x31:
                case 0x34:
                    string line = data.Split('\t').Last(); // tax group letter, then price*quantity[;change]
                    return Sale(SaleAmount(line.Length > 0 ? line.Substring(1) : "")) ? Ok() : Refuse();
                case 0x35:
                    return fiscalOpen ? Ok(Payment(data.Length > 2 ? data.Substring(2) : "")) : Refuse();
                case 0x38:
                    return CloseFiscal() ? Ok($"{receiptsSinceZ},{fiscalReceiptsSinceZ}") : Refuse();
                case 0x3C:
                case 0x82: // Daisy: cancel
                    Cancel();
                    return Ok();
                case 0x26:
                    return OpenNonFiscal() ? Ok((receiptsSinceZ + 1).ToString()) : Refuse();
                case 0x27:
                    return CloseNonFiscal() ? Ok(receiptsSinceZ.ToString()) : Refuse();
                case 0x45:
                    string closure = Report(data == "0");
                    return closure != null ? Ok(closure.Replace('\t', ',')) : Refuse();
                case 0x46:
                    return Cash(data) ? Ok($"P,{Money(cash)},{Money(cashIn)},{Money(cashOut)}") : Refuse(Refusal.Syntax);
                case 0x70: // operator info
                    return Ok($"P,{fiscalReceiptsSinceZ},0.00,0.00,0.00,0.00,Operator {data.Split(',')[0]}");
                // Every other command is acknowledged with empty data and changes nothing here:
                // text, barcodes, duplicates and other reports are not printed, unlike on a real
                // printer.
                default: // text, reports, duplicate, barcode, passwords, raw
                    return Ok();
            }
        }

        /// <summary>XDatecs: tab-separated fields after the error code, which the framing adds.</summary>
        private Answer XDatecs(int code, string data)
        {
            string[] fields = data.Split('\t');
            switch (code)
            {
                case 0x5A: // diagnostics: name, firmware revision, date, time, checksum, switches, serial, FM
                    return Ok($"{Name}\t1.00\t01JAN24\t1200\tA1B2\t00000000\t{Serial}\t{FmNumber}");
                case 0x3E:
                    DateTime now = Now;
                    return Ok(now.ToString(ClockFormat, Invariant) + (TimeZoneInfo.Local.IsDaylightSavingTime(now) ? " DST" : ""));
                case 0x3D:
                    return SetClock(fields[0]);
                case 0x4C: // fiscal transaction: open, number of the current or last receipt, items, total, paid
                    // The paid field is always 0.00, because the payment commands here do not
                    // record what was tendered. A real device reports the amount paid so far.
                    return Ok($"{(fiscalOpen ? 1 : 0)}\t{(fiscalOpen ? lastDocument + 1 : lastDocument)}\t{items}\t{Money(total)}\t0.00");
                case 0x30:
                case 0x2B: // open refund receipt
                    return OpenFiscal() ? Ok((lastDocument + 1).ToString()) : Refuse();
                case 0x31: // name, tax group, price, quantity, discount type (3 surcharge, 4 discount), discount value
                    decimal amount = SaleAmount(fields.Length > 3 ? fields[2] + "*" + fields[3] : "");
                    if (fields.Length > 5 && fields[5] != "" && decimal.TryParse(fields[5], NumberStyles.Float, Invariant, out decimal change))
                    {
                        amount += fields[4] == "4" ? -change : change;
                    }
                    return Sale(amount) ? Ok((lastDocument + 1).ToString()) : Refuse();
                case 0x35:
                    return fiscalOpen ? Ok(Payment(fields.Length > 1 ? fields[1] : "").Insert(1, "\t")) : Refuse();
                case 0x38:
                    return CloseFiscal() ? Ok(lastDocument.ToString()) : Refuse();
                case 0x3C:
                    Cancel();
                    return Ok();
                case 0x45:
                    string report = Report(fields[0] == "Z");
                    return report != null ? Ok(report) : Refuse();
                case 0x46:
                    string sum = fields.Length > 1 ? fields[1] : "";
                    return Cash(fields[0] == "1" && sum != "" ? "-" + sum : sum) ? Ok($"{Money(cash)}\t{Money(cashIn)}\t{Money(cashOut)}") : Refuse(Refusal.Syntax);
                // Other commands get an empty acknowledgement and print nothing in this stub.
                default: // text, reports, duplicate, raw
                    return Ok();
            }
        }

        /// <summary>Tremol: fields separated by ';'; commands that return nothing get a status reply.</summary>
        private Answer Tremol(int code, string data)
        {
            switch (code)
            {
                case 0x60:
                    return Ok($"{Serial};{FmNumber}");
                case 0x68:
                    return Ok(Now.ToString("dd-MM-yyyy HH:mm", Invariant));
                case 0x48:
                    return SetClock(data).Refusal == Refusal.None ? new Answer() : Refuse(Refusal.Syntax);
                case 0x71:
                    return Ok(lastDocument.ToString("D7"));
                case 0x30: // open fiscal or refund receipt
                    return OpenFiscal() ? new Answer() : Refuse();
                case 0x31: // name;tax group;price*quantity:change
                    return Sale(SaleAmount(data.Split(';').Last())) ? new Answer() : Refuse();
                case 0x35:
                    return fiscalOpen ? new Answer() : Refuse();
                case 0x38:
                    return CloseFiscal() ? new Answer() : Refuse();
                case 0x39:
                    Cancel();
                    return new Answer();
                case 0x2E:
                    return OpenNonFiscal() ? new Answer() : Refuse();
                case 0x2F:
                    return CloseNonFiscal() ? new Answer() : Refuse();
                case 0x7C:
                    return Report(data == "Z") != null ? new Answer() : Refuse();
                case 0x3B: // operator;password;0;amount$1[;note]
                    string[] parts = data.Split(';');
                    return parts.Length > 3 && Cash(parts[3].Split('$')[0]) ? new Answer() : Refuse(Refusal.Syntax);
                // Other commands get a plain status reply and print nothing in this stub.
                default: // text, reports, duplicate, raw
                    return new Answer();
            }
        }

        private Answer SetClock(string text)
        {
            if (text.Length < ClockFormat.Length ||
                !DateTime.TryParseExact(text.Substring(0, ClockFormat.Length), ClockFormat, Invariant, DateTimeStyles.None, out DateTime time))
            {
                return Refuse(Refusal.Syntax);
            }
            clockOffset = time - DateTime.Now;
            return Ok();
        }

        private bool OpenFiscal()
        {
            if (fiscalOpen || nonFiscalOpen)
            {
                return false;
            }
            fiscalOpen = true;
            items = 0;
            total = 0;
            return true;
        }

        private bool Sale(decimal amount)
        {
            if (!fiscalOpen)
            {
                return false;
            }
            items++;
            total += amount;
            return true;
        }

        /// <summary>"price[*quantity][;|$|,|:change]" as the sale commands send it.</summary>
        private static decimal SaleAmount(string text)
        {
            Match m = Regex.Match(text, @"^(-?[\d.]+)(?:\*(-?[\d.]+))?(?:[;$,:](-?[\d.]+))?");
            if (!m.Success)
            {
                return 0;
            }
            decimal price = decimal.Parse(m.Groups[1].Value, Invariant);
            decimal quantity = m.Groups[2].Success ? decimal.Parse(m.Groups[2].Value, Invariant) : 1;
            decimal change = m.Groups[3].Success ? decimal.Parse(m.Groups[3].Value, Invariant) : 0;
            return price * quantity + change;
        }

        /// <summary>'D' and the amount still due, or 'R' and the change; no amount pays the total.</summary>
        private string Payment(string tendered)
        {
            decimal paid = decimal.TryParse(tendered, NumberStyles.Float, Invariant, out decimal value) ? value : total;
            return paid < total ? "D" + Money(total - paid) : "R" + Money(paid - total);
        }

        private bool CloseFiscal()
        {
            if (!fiscalOpen)
            {
                return false;
            }
            fiscalOpen = false;
            lastDocument++;
            receiptsSinceZ++;
            fiscalReceiptsSinceZ++;
            dayTotal += total;
            return true;
        }

        private void Cancel()
        {
            fiscalOpen = false;
            items = 0;
            total = 0;
        }

        private bool OpenNonFiscal()
        {
            if (fiscalOpen || nonFiscalOpen)
            {
                return false;
            }
            nonFiscalOpen = true;
            return true;
        }

        private bool CloseNonFiscal()
        {
            if (!nonFiscalOpen)
            {
                return false;
            }
            nonFiscalOpen = false;
            lastDocument++;
            receiptsSinceZ++;
            return true;
        }

        /// <summary>
        /// Report number and day turnover, tab-separated, or null while a receipt is open. A Z
        /// report closes the day and clears the day counters; an X report only reads them.
        /// </summary>
        private string Report(bool z)
        {
            if (fiscalOpen || nonFiscalOpen)
            {
                return null;
            }
            string report = $"{zReports + 1:D4}\t{Money(dayTotal)}";
            if (z)
            {
                zReports++;
                receiptsSinceZ = 0;
                fiscalReceiptsSinceZ = 0;
                dayTotal = 0;
            }
            return report;
        }

        /// <summary>Cash put in (positive) or taken out (negative).</summary>
        private bool Cash(string amount)
        {
            if (amount == "")
            {
                return true;
            }
            if (!decimal.TryParse(amount, NumberStyles.Float, Invariant, out decimal sum))
            {
                return false;
            }
            cash += sum;
            if (sum >= 0) cashIn += sum; else cashOut -= sum;
            return true;
        }

        private static string Money(decimal value) => value.ToString("F2", Invariant);
    }
}
