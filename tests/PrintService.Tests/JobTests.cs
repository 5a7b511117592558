using Newtonsoft.Json.Linq;
using Xunit;

namespace PrintService.Tests
{
    /// <summary>
    /// The printer jobs, each a request on the printer's topic answered by the running service,
    /// against the printer stand-in of each protocol family whose code the job goes through.
    /// Frames are "code:data" as the stand-in received them.
    /// </summary>
    [Collection("jobs")]
    public class JobTests
    {
        /// <summary>
        /// xUnit injects the shared fixture because of the Collection attribute, so every test
        /// class in the collection sees the same rigs.
        /// </summary>
        readonly JobRigs rigs;

        public JobTests(JobRigs rigs)
        {
            this.rigs = rigs;
        }

        /// <summary>
        /// In the expected frames, taxRate 1 appears as Tax1 and taxRate 2 as Tax2.
        /// </summary>
        const string Tax1 = "\u0411", Tax2 = "\u0410"; // the Cyrillic tax group letters Б and А
        /// <summary>
        /// One family's item frames carry the name padded with spaces to 36 characters, so the
        /// expected frames are built from these padded names.
        /// </summary>
        static readonly string TremolMilk = "Milk".PadRight(36), TremolBread = "Bread".PadRight(36);
        /// <summary>
        /// Milk's modifiedPrice is below its price, so the frames carry a discount: (8.00 − 10.00)
        /// × 3 = −6.00, seen as "10.00*3;-6.00" or as the amount 6.00 in the tab-separated framing.
        /// </summary>
        static readonly object Milk = Item("Milk", 3, 10.00, 8.00, 1);
        /// <summary>
        /// Bread's modifiedPrice equals its price, so its item frames carry no discount field.
        /// </summary>
        static readonly object Bread = Item("Bread", 1, 2.50, 2.50, 2);

        /// <summary>
        /// The anonymous type's property names become the JSON keys of the item.
        /// </summary>
        static object Item(string name, int quantity, double price, double modifiedPrice, int taxRate) =>
            new { name, quantity, price, modifiedPrice, taxRate };

        /// <summary>
        /// Builds a request holding a single fiscal receipt paid by card. In the expected opening
        /// frames, unpCounter 42 shows up as 0000042 after the serial and 0001. isOld drops that
        /// sale number, as the old-receipt test checks.
        /// </summary>
        static JObject Purchase(string transactionId, bool isOld, params object[] items) => JObject.FromObject(new
        {
            receipts = new[]
            {
                new
                {
                    transactionId, isOld, items, isFiscal = true, isFiscalPrinterReceipt = true, paymentType = "card",
                    operatorName = "Operator Ivan", operatorId = "1", operatorPassword = "0000",
                    additionalData = new { operatorId = "1", operatorPassword = "0000", operatorPlaceId = "1", unpCounter = "42" },
                },
            },
            skipLastStep = false,
        });

        /// <summary>
        /// A refund reuses the purchase payload with Milk alone and adds the document being
        /// refunded. The rig's own FM number and serial go into it, so the refund frames carry that
        /// printer's values.
        /// </summary>
        static JObject Refund(PrinterRig rig, string transactionId, string reason)
        {
            var keys = Purchase(transactionId, false, Milk);
            // The document number, date and FM number from info reappear in each family's refund
            // opening frame, each in its own format.
            keys["info"] = JObject.FromObject(new
            {
                reason, docNumber = "0000001", docDateTime = "2024-03-01 10:15:00", fmNumber = rig.Fm,
                unp = rig.Serial + "-0001-0000042", operatorId = "1", operatorPassword = "0000", operatorPlaceId = "1",
            });
            return keys;
        }

        /// <summary>
        /// This runs a printer-diagnostics job of its own, so it sends a probe frame; the flag in
        /// that job's diagnostics shows whether a receipt is still open.
        /// </summary>
        static bool ReceiptOpen(PrinterRig rig) => (bool)rig.Run("printer-diagnostics").Reply["diagnostics"]!["IsFiscalReceiptOpen"]!;

        [Theory]
        [InlineData("datecs", "Datecs", "5A")]
        [InlineData("xdatecs", "XDatecs", "5A")]
        [InlineData("tremol", "Tremol", "60")]
        public void Printer_diagnostics_replies_with_the_printer_of_a_fresh_probe(string family, string protocol, string probe)
        {
            var rig = rigs[family];
            var result = rig.Run("printer-diagnostics");

            Assert.Equal("done", result.Status);
            Assert.Equal(rig.Serial, (string?)result.Reply["serialNumber"]);
            var diagnostics = result.Reply["diagnostics"]!;
            Assert.Equal(rig.Serial, (string?)diagnostics["SerialNumber"]);
            Assert.Equal(rig.Fm, (string?)diagnostics["FmNumber"]);
            Assert.Equal(protocol, (string?)diagnostics["Protocol"]);
            Assert.False((bool)diagnostics["IsFiscalReceiptOpen"]!);
            // A printer-diagnostics job sends nothing but one probe frame with empty data.
            Assert.Equal(new[] { probe + ":" }, result.Frames);
        }

        [Theory]
        [InlineData("datecs", "datecs-diagnostics")]
        [InlineData("xdatecs", "xdatecs-diagnostics")]
        [InlineData("tremol", "tremol-diagnostics")]
        public void Diagnostics_publishes_the_probe_as_progress(string family, string command)
        {
            var rig = rigs[family];
            var result = rig.Run("diagnostics");

            Assert.Equal("done", result.Status);
            // Event uses Single, so exactly one progress message must carry this name.
            var published = result.Event(command);
            Assert.Equal("diagnostics", (string?)published["action"]);
            if (family == "tremol")
            {
                // Its probe reads serial and FM number from a data reply, which carries no status.
                Assert.Equal(new[] { "OK" }, published["statuses"]!.Select(s => (string)s!));
            }
            else
            {
                Assert.Equal(rig.Serial, (string?)published["diagnostics"]!["Ser"]);
                Assert.Equal(rig.Fm, (string?)published["diagnostics"]!["FM"]);
            }
            if (family == "xdatecs")
            {
                // The reply's leading error code field is its own, not part of the name.
                Assert.Equal("0", (string?)published["diagnostics"]!["ErrorCode"]);
            }
        }

        /// <summary>Family, the name its raw commands publish under, the commands, the frames and the replies published.</summary>
        public static TheoryData<string, string, string, string[], string[]> RawCommands => new()
        {
            {
                "datecs", "raw-command", "[{code: 62, text: ''}, {code: 112, text: '3'}]",
                new[] { "3E:", "70:3" }, new[] { @"^\d\d-\d\d-\d\d \d\d:\d\d:\d\d$", ",Operator 3$" }
            },
            {
                // The diagnostics reply carries the Cyrillic name (windows-1251); 210 characters of
                // data still fit one frame.
                "xdatecs", "xdatecs-raw-command", "[{code: 90, text: ''}, {code: 42, text: '" + new string('x', 210) + "'}]",
                new[] { "5A:\\t", "2A:" + new string('x', 210) + "\\t" }, new[] { "^0\t" + PrinterRig.XDatecsName + "\t1.00\t", "^0$" }
            },
            {
                "tremol", "tremol-raw-command", "[{code: 104, text: ''}, {code: 96, text: ''}]",
                new[] { "68:", "60:" }, new[] { @"^\d\d-\d\d-\d{4} \d\d:\d\d$", "^ZK123456;50123456$" }
            },
            {
                // 96 commands pass every sequence number the device takes (0x20..0x7E) and wrap.
                "tremol", "tremol-raw-command", "[" + string.Join(", ", Enumerable.Repeat("{code: 96, text: ''}", 96)) + "]",
                Enumerable.Repeat("60:", 96).ToArray(), new[] { "^ZK123456;50123456$" }
            },
        };

        /// <summary>
        /// The commands are parsed with Newtonsoft, which accepts the single quotes and unquoted
        /// property names of the test data.
        /// </summary>
        [Theory]
        [MemberData(nameof(RawCommands))]
        public void Raw_commands_are_sent_in_order_and_each_reply_is_published(string family, string command, string commands, string[] frames, string[] responses)
        {
            var rig = rigs[family];
            var result = rig.Run("raw-command", new { commands = JArray.Parse(commands) });

            Assert.Equal("done", result.Status);
            // Each command reaches the printer as one frame, in the order listed.
            Assert.Equal(frames, result.Frames);
            var published = result.Progress.Where(p => (string?)p["event"] == command).ToList();
            // The request gives codes in decimal and the frames show them in hex, so the frame
            // codes are converted back before comparing: 62 appears as 3E, 112 as 70.
            Assert.Equal(frames.Select(f => Convert.ToInt32(f.Split(':')[0], 16)), published.Select(p => (int)p["rawCode"]!));
            // The loop runs over the expected replies, which may be fewer than the frames; with 96
            // commands only the first reply is matched.
            for (int i = 0; i < responses.Length; i++)
            {
                Assert.Matches(responses[i], (string)published[i]["rawResponse"]!);
            }
        }

        /// <summary>
        /// Expected frames per family for Milk and Bread. In the tab-separated framing the payment
        /// frame carries the total: 10.00 × 3 − 6.00 + 2.50 = 26.50.
        /// </summary>
        public static TheoryData<string, string[]> Receipts => new()
        {
            { "datecs", new[] { "5A:", "30:1,0000,1,DT123456-0001-0000042", "3E:", "36:Operator Ivan", $"31:Milk\\t{Tax1}10.00*3;-6.00", $"31:Bread\\t{Tax2}2.50*1", "35:\\tC", "38:", "71:" } },
            { "daisy", new[] { "5A:", "30:1,0000,DY123456-0001-0000042", "3E:", "36:Operator Ivan", $"31:Milk\\t{Tax1}10.00*3$-6.00", $"31:Bread\\t{Tax2}2.50*1", "35:\\tC", "38:", "71:" } },
            { "eltrade", new[] { "5A:", "90:1,ED123456-0001-0000042", "3E:", "36:Operator Ivan", $"31:Milk\\t{Tax1}10.00*3;-6.00", $"31:Bread\\t{Tax2}2.50*1", "35:\\tL", "38:", "71:" } },
            { "xdatecs", new[] { "5A:", "30:1\\t0000\\tDT654321-0001-0000042\\t1\\t\\t", "3E:", "36:Operator Ivan\\t", "31:Milk\\t2\\t10.00\\t3.000\\t4\\t6.00\\t0\\t", "31:Bread\\t1\\t2.50\\t1.000\\t\\t\\t0\\t", "35:2\\t26.50\\t", "38:", "4C:" } },
            { "tremol", new[] { "60:", "30:1;0000;0;1;0$ZK123456-0001-0000042", "68:", "37:Operator Ivan", $"31:{TremolMilk};{Tax1};10.00*3:-6.00", $"31:{TremolBread};{Tax2};2.50*1", "35:7;0;\\\"", "38:", "71:" } },
        };

        [Theory]
        [MemberData(nameof(Receipts))]
        public void Record_purchase_prints_a_fiscal_receipt_and_reports_its_document(string family, string[] frames)
        {
            var rig = rigs[family];
            // The transaction id is fresh for each family; the interrupted-receipt test shows that
            // a completed id is not printed again, so reusing one would yield no frames.
            var result = rig.Run("record-purchase", Purchase(family + "-sale", false, Milk, Bread));

            Assert.Equal("done", result.Status);
            Assert.Equal(frames, result.Frames);
            var complete = result.Event("transaction-complete");
            Assert.Equal(family + "-sale", (string?)complete["transactionId"]);
            Assert.Matches(@"^\d+$", (string)complete["documentName"]!);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)complete["documentDateTime"]!);
        }

        [Theory]
        [InlineData("datecs", "5A", "71", "35:\\tC")]
        [InlineData("xdatecs", "5A", "4C", "35:2\\t26.50\\t")]
        public void Interrupted_receipt_resumes_where_it_stopped_and_once_done_is_not_printed_again(string family, string probe, string lastDocument, string total)
        {
            var rig = rigs[family];
            string transaction = family + "-resumed";

            // Tax rate 9 is not accepted, so the job fails at Bread, after Milk has already been
            // sent.
            var failed = rig.Run("record-purchase", Purchase(transaction, false, Milk, Item("Bread", 1, 2.50, 2.50, 9)));
            Assert.Equal("failed", failed.Status);
            const string reason = "Invalid tax rate: 9. This is a bug, contact support.";
            Assert.Equal(reason, (string?)failed.Event("transaction-failed")["reason"]);
            Assert.Equal(reason, (string?)failed.Reply["errors"]![0]);
            // The frames stop at the first item frame: the receipt is opened and Milk is printed,
            // but the failing Bread item is never sent.
            Assert.Equal(new[] { probe, "30", "3E", "36", "31" }, failed.Codes);

            // The probe sees the receipt still open, so neither the opening, the operator line nor
            // the first item is printed again.
            var resumed = rig.Run("record-purchase", Purchase(transaction, false, Milk, Bread));
            Assert.Equal("done", resumed.Status);
            // After the probe, only Bread, the total, the closing and the last-document read are
            // sent; the last code differs by family, as given by lastDocument.
            Assert.Equal(new[] { probe, "3E", "31", "35", "38", lastDocument }, resumed.Codes);
            Assert.StartsWith("31:Bread", resumed.Frames[2]);
            // In the tab-separated framing the total is 26.50, which is Milk's 24.00 after the
            // 6.00 discount plus Bread's 2.50.
            Assert.Equal(total, resumed.Frames[3]); // XDatecs pays the whole receipt, the item sold before included
            var document = (string?)resumed.Event("transaction-complete")["documentName"];

            // The third run with the same id sends no frames at all, not even a probe, and reports
            // the document name from the completed run.
            var again = rig.Run("record-purchase", Purchase(transaction, false, Milk, Bread));
            Assert.Equal("done", again.Status);
            Assert.Empty(again.Frames);
            Assert.Equal(document, (string?)again.Event("transaction-complete")["documentName"]);
        }

        [Fact]
        public void Receipt_closed_before_its_document_name_was_read_is_not_printed_again_and_an_unreadable_log_is_kept()
        {
            var rig = rigs["datecs"];
            // When no log file exists yet, "[]" is saved, so the finally block leaves an empty
            // array behind rather than no file.
            string saved = File.Exists(rig.ReceiptLog) ? File.ReadAllText(rig.ReceiptLog) : "[]";
            try
            {
                // Progress as a failed read of the document name leaves it: closed, no name yet.
                var log = JArray.Parse(saved);
                // This entry marks every step up to closing as done but holds no document name, so
                // the service only has to read the name.
                log.Add(JObject.FromObject(new
                {
                    TransactionId = "datecs-closed", IsReceiptOpen = true, IsReceiptClosed = true, IsDateTimeRetrieved = true,
                    IsOperatorPrinted = true, ItemsPrinted = true, IsTotalCalculated = true, PrintedItemIndex = 1,
                }));
                File.WriteAllText(rig.ReceiptLog, log.ToString());

                var result = rig.Run("record-purchase", Purchase("datecs-closed", false, Milk, Bread));
                Assert.Equal("done", result.Status);
                // Only the probe, 3E and 71 are sent; 71 is the same last-document code the
                // interrupted test expects for this family.
                Assert.Equal(new[] { "5A", "3E", "71" }, result.Codes);
                Assert.Matches(@"^\d+$", (string)result.Event("transaction-complete")["documentName"]!);

                // A log cut short is not replaced by one holding only the new transaction.
                string cut = File.ReadAllText(rig.ReceiptLog).TrimEnd().TrimEnd(']');
                File.WriteAllText(rig.ReceiptLog, cut);
                Assert.Equal("done", rig.Run("record-purchase", Purchase("datecs-after-cut", false, Bread)).Status);
                // The transaction still succeeds, but the cut file must be left exactly as
                // written.
                Assert.Equal(cut, File.ReadAllText(rig.ReceiptLog));
            }
            finally
            {
                // Restores the saved log so that later tests on the shared rig see the progress
                // they left.
                File.WriteAllText(rig.ReceiptLog, saved);
            }
        }

        [Fact]
        public void Request_whose_job_cannot_be_created_fails_under_its_own_id_while_another_job_runs()
        {
            var rig = rigs["datecs"];
            // Sixty raw commands keep this job busy while the next request arrives.
            rig.Router.Request(rig.Topic, "raw-command", "datecs-long", new { commands = Enumerable.Repeat(new { code = 62, text = "" }, 60) });
            // Waiting for its first progress message makes sure the long job has started before
            // the bad request is published.
            rig.Router.WaitFor(rig.Topic, m => (string?)m["requestId"] == "datecs-long" && (string?)m["jobStatus"] == "progress");
            // No locale, so no job is made of it.
            rig.Router.Publish(rig.Topic, new { action = "printer-diagnostics", requestId = "datecs-no-locale", isService = false, shouldReturnLog = false });

            var failed = rig.Router.Reply(rig.Topic, "datecs-no-locale");
            Assert.Equal("failed", (string?)failed["jobStatus"]);
            Assert.Contains("locale", (string)failed["errors"]![0]!);
            // The failed request must not disturb the job already running, which still finishes.
            Assert.Equal("done", (string?)rig.Router.Reply(rig.Topic, "datecs-long")["jobStatus"]);
        }

        [Theory]
        [InlineData("datecs", "30:1,0000,1,")]
        [InlineData("xdatecs", "30:1\\t0000\\t1\\t\\t")]
        [InlineData("tremol", "30:1;0000;0;1;0$")]
        public void Old_receipt_opens_without_a_sale_number(string family, string open)
        {
            var rig = rigs[family];
            var result = rig.Run("record-purchase", Purchase(family + "-old", true, Bread));

            Assert.Equal("done", result.Status);
            // Frames[1] is the opening frame after the probe; compared with the Receipts data, it
            // ends where the sale number would be.
            Assert.Equal(open, result.Frames[1]);
        }

        /// <summary>
        /// Expected refund frames per family. One family prints the item at its modified price,
        /// 8.00*3, with no discount, while the others keep the −6.00 discount.
        /// </summary>
        public static TheoryData<string, string[]> Refunds => new()
        {
            { "datecs", new[] { "5A:", "2E:1,0000,1,DT123456-0001-0000042,R0000001,DT123456-0001-0000042,010324101500,02123456", "3E:", "36:Operator Ivan", $"31:Milk\\t{Tax1}10.00*3;-6.00", "35:\\tP", "38:", "71:" } },
            { "daisy", new[] { "5A:", "30:1,0000,DY123456-0001-0000042\\tR0,0000001,01-03-24 10:15\\t36123456", "3E:", "36:Operator Ivan", $"31:Milk\\t{Tax1}8.00*3", "35:\\tP", "38:", "71:" } },
            { "eltrade", new[] { "5A:", "90:1,ED123456-0001-0000042,S,44123456,R,0000001,2024-03-01T10:15:00", "3E:", "36:Operator Ivan", $"31:Milk\\t{Tax1}10.00*3;-6.00", "35:\\tP", "38:", "71:" } },
            { "xdatecs", new[] { "5A:", "2B:1\\t0000\\t1\\t1\\t0000001\\t01-03-24 10:15:00\\t02654321\\t\\t\\t\\tDT654321-0001-0000042\\t", "3E:", "36:Operator Ivan\\t", "31:Milk\\t2\\t10.00\\t3.000\\t4\\t6.00\\t0\\t", "35:0\\t0.00\\t", "38:", "4C:" } },
            { "tremol", new[] { "60:", "30:1;0000;1;1;@;1;0000001;01-03-24 10:15:00;50123456;ZK123456-0001-0000042", "68:", "37:Operator Ivan", $"31:{TremolMilk};{Tax1};10.00*3:-6.00", "35:0;0;\\\"", "38:", "71:" } },
        };

        [Theory]
        [MemberData(nameof(Refunds))]
        public void Cancel_purchase_prints_a_refund_receipt_for_the_given_document(string family, string[] frames)
        {
            var rig = rigs[family];
            var result = rig.Run("cancel-purchase", Refund(rig, family + "-refund", "cancel"));

            Assert.Equal("done", result.Status);
            Assert.Equal(frames, result.Frames);
            Assert.Equal(family + "-refund", (string?)result.Event("transaction-complete")["transactionId"]);
        }

        [Theory]
        [InlineData("datecs", "5A")]
        [InlineData("daisy", "5A")]
        [InlineData("eltrade", "5A")]
        [InlineData("xdatecs", "5A")]
        [InlineData("tremol", "60")]
        public void Cancel_purchase_with_another_reason_fails_before_a_receipt_is_opened(string family, string probe)
        {
            var rig = rigs[family];
            // Only the reason "cancel" is used by the passing refund test; any other reason ends
            // the job after the probe frame.
            var result = rig.Run("cancel-purchase", Refund(rig, family + "-bad-refund", "lost"));

            Assert.Equal("failed", result.Status);
            Assert.Equal("Invalid refund reason: lost", (string?)result.Event("transaction-failed")["reason"]);
            Assert.Equal(new[] { probe + ":" }, result.Frames);
        }

        [Theory]
        [InlineData("datecs", "46:12.50", "46:-7.00")]
        [InlineData("xdatecs", "46:0\\t12.50\\t", "46:1\\t7.00\\t")]
        [InlineData("tremol", "3B:1;0000;0;12.50$1;float", "3B:1;0000;0;-7.00$1;float")]
        public void Import_export_puts_a_positive_sum_in_as_import_and_takes_a_negative_one_out_as_export(string family, string import, string export)
        {
            var rig = rigs[family];

            // A positive sum is reported as an import, and 12.5 is sent as 12.50.
            var result = rig.Run("import-export", new { sum = 12.5, operatorId = "1", operatorPassword = "0000", note = "float", openRegister = false });
            Assert.Equal("done", result.Status);
            Assert.Equal("import", (string?)result.Reply["action"]);
            Assert.Equal(12.5, (double)result.Reply["sum"]!);
            Assert.Equal(new[] { import }, result.Frames);

            // −7 becomes an export. One framing keeps the sign as −7.00; the tab-separated one
            // sends flag 1 and the absolute amount 7.00.
            result = rig.Run("import-export", new { sum = -7, operatorId = "1", operatorPassword = "0000", note = "float", openRegister = false });
            Assert.Equal("done", result.Status);
            Assert.Equal("export", (string?)result.Reply["action"]);
            Assert.Equal(new[] { export }, result.Frames);
        }

        /// <summary>
        /// The order here matches the order of each family's expected arrays in Reports.
        /// </summary>
        static readonly string[] reportTypes = { "daily_no_zero", "daily_zero", "monthly_short", "monthly_detailed", "yearly_short", "yearly_detailed" };

        /// <summary>For each report type in order: the command name logged, then the frames ("3D:*": a clock setting).</summary>
        public static TheoryData<string, string[][]> Reports
        {
            get
            {
                // Read when the data is built; one family's period reports end at the current day
                // rather than at a date derived from the request.
                string today = DateTime.Today.ToString("ddMMyy");
                return new()
                {
                    {
                        "datecs", new[]
                        {
                            new[] { "display-financial-report", "45:2" }, new[] { "display-financial-report", "3D:*", "45:0" },
                            new[] { "short-financial-report", "4F:0324" }, new[] { "detailed-financial-report", "5E:0324" },
                            new[] { "short-financial-report", "4F:24" }, new[] { "detailed-financial-report", "5E:24" },
                        }
                    },
                    {
                        "daisy", new[]
                        {
                            new[] { "display-financial-report", "45:2" }, new[] { "display-financial-report", "3D:*", "45:0" },
                            new[] { "short-financial-report", "4F:010324,010424" }, new[] { "detailed-financial-report", "5E:010324,010424" },
                            new[] { "short-financial-report", "4F:010324,010424" }, new[] { "detailed-financial-report", "5E:010324,010424" },
                        }
                    },
                    {
                        "xdatecs", new[]
                        {
                            new[] { "xdatecs-display-financial-report", "45:X\\t" }, new[] { "xdatecs-display-financial-report", "3D:*", "45:Z\\t" },
                            new[] { "xdatecs-short-financial-report", "5E:0\\t01-03-24\\t31-03-24\\t" }, new[] { "xdatecs-detailed-financial-report", "5E:1\\t01-03-24\\t31-03-24\\t" },
                            new[] { "xdatecs-short-financial-report", "5E:0\\t01-03-24\\t28-02-25\\t" }, new[] { "xdatecs-detailed-financial-report", "5E:1\\t01-03-24\\t28-02-25\\t" },
                        }
                    },
                    {
                        "tremol", new[]
                        {
                            new[] { "tremol-daily-financial-report", "7C:X" }, new[] { "tremol-daily-financial-report", "7C:Z" },
                            new[] { "tremol-short-financial-report", "7B:010324;" + today }, new[] { "tremol-detailed-financial-report", "7A:010324;" + today },
                            new[] { "tremol-short-financial-report", "7B:010324;" + today }, new[] { "tremol-detailed-financial-report", "7A:010324;" + today },
                        }
                    },
                };
            }
        }

        [Theory]
        [MemberData(nameof(Reports))]
        public void Generate_report_prints_each_of_the_six_report_types(string family, string[][] expected)
        {
            var rig = rigs[family];
            for (int i = 0; i < reportTypes.Length; i++)
            {
                // Every type is sent with the same date, so the expected period fields of each
                // family follow from that one date.
                var result = rig.Run("generate-report", new { reportInfo = new { type = reportTypes[i], date = "2024-03-01T00:00:00" } });

                Assert.Equal("done", result.Status);
                // The first element of each expected array is the logged command name, not a
                // frame.
                var frames = expected[i].Skip(1).ToArray();
                Assert.Equal(frames.Length, result.Frames.Count);
                for (int j = 0; j < frames.Length; j++)
                {
                    // A trailing "*" matches by prefix, because the clock-setting frame carries a
                    // time that is not known in advance.
                    Assert.True(frames[j].EndsWith("*") ? result.Frames[j].StartsWith(frames[j].TrimEnd('*')) : result.Frames[j] == frames[j],
                        $"{reportTypes[i]}: expected {frames[j]}, got {result.Frames[j]}");
                }
                // The log must name the command with the code of its last frame, e.g. "
                // short-financial-report (4F): ".
                Assert.Contains($" {expected[i][0]} ({frames.Last().Split(':')[0]}): ", result.Log);
            }
        }

        [Fact]
        public void Generate_report_of_another_type_fails_without_printing()
        {
            var result = rigs["datecs"].Run("generate-report", new { reportInfo = new { type = "weekly", date = "2024-03-01T00:00:00" } });

            Assert.Equal("failed", result.Status);
            Assert.Equal("Report weekly not supported.", (string?)result.Reply["errors"]![0]);
            // An unsupported type fails before any frame is sent, so not even a probe reaches the
            // printer.
            Assert.Empty(result.Frames);
        }

        [Theory]
        [InlineData("datecs", "3C:")]
        [InlineData("daisy", "82:")]
        [InlineData("xdatecs", "3C:")]
        [InlineData("tremol", "39:")]
        public void Cancel_receipt_cancels_the_receipt_left_open(string family, string cancel)
        {
            var rig = rigs[family];
            // A sale that fails at its item leaves the receipt open on the printer.
            Assert.Equal("failed", rig.Run("record-purchase", Purchase(family + "-left-open", false, Item("Milk", 1, 2.00, 2.00, 9))).Status);
            // Tremol's probe does not read whether a receipt is open.
            bool probeSeesReceipt = family != "tremol";
            if (probeSeesReceipt)
            {
                // The failed sale must have left the receipt open, or the cancel below would prove
                // nothing.
                Assert.True(ReceiptOpen(rig));
            }

            var result = rig.Run("cancel-receipt");

            Assert.Equal("done", result.Status);
            // Cancelling sends only the cancel frame, with no probe before it.
            Assert.Equal(new[] { cancel }, result.Frames);
            if (probeSeesReceipt)
            {
                Assert.False(ReceiptOpen(rig));
            }
        }

        [Theory]
        [InlineData("datecs", "6D:1")]
        [InlineData("xdatecs", "6D:")]
        [InlineData("tremol", "3A:")]
        public void Duplicate_receipt_prints_a_copy_of_the_last_receipt(string family, string duplicate)
        {
            var result = rigs[family].Run("duplicate-receipt");

            Assert.Equal("done", result.Status);
            // A duplicate sends exactly one frame, with no probe before it.
            Assert.Equal(new[] { duplicate }, result.Frames);
        }
    }
}
