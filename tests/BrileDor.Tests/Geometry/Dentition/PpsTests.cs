/*
 * Checks the production helpers of PalletPoolClientTool: lot and aligner number conversion, case
 * export and batch check XML, log filtering into daily and monthly records, and a cell run through
 * a temporary folder tree. The static helpers are imported with using static, so unqualified calls
 * such as IsValidAlignerNumber are its members. LogXml writes logs with the same element names
 * ParseLog reads, so the log tests need no files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BrileDor.PPS;
using Xunit;
using static BrileDor.PPS.PalletPoolClientTool;

namespace BrileDor.Tests.Geometry
{
    /// <summary>
    /// 019 PPS: lot and aligner numbers, XML exports, log reports, cell operations.
    /// </summary>
    public class PpsTests
    {
        /// <summary>
        /// Lot is the value GenerateRandomLotNumber returns for the arguments in the first test.
        /// Aligner adds the U05 step.
        /// </summary>
        const string Lot = "C220YA507", Aligner = Lot + "-U05";

        [Fact]
        public void LotAndAlignerNumbersConvertBothWays()
        {
            Assert.Equal(Lot, GenerateRandomLotNumber(ProductType.C2, 2, 1234, 5, AlignerStyle.Aligner));
            Assert.True(IsValidAlignerNumber(Aligner));
            Assert.Equal("1234U05", ConvertLotNumberToPrintable(Aligner));
            Assert.Equal("C220YA5M2-U05", ConvertAlignerNumberToModelNumber(Aligner));
            Assert.Equal("U05", GetStepNumberFromAlignerNumber(Aligner));
            Assert.Equal(AlignerStyle.UpperZero, GetAlignerStyleFromLotNumber(GenerateRandomLotNumber(style: AlignerStyle.UpperZero)));
            // Step tags follow the lot type: a C2 lot numbers upper steps 5, 6, 7 with two digits,
            // and a C1 lower lot uses letters.
            Assert.Equal(new[] { "U05", "U06", "U07" }, new ExportStepCounter(Jaw.Maxilla, 5, 3).GetStepTags(Lot));
            Assert.Equal(new[] { "LA", "LB" }, new ExportStepCounter(Jaw.Mandible, 1, 2).GetStepTags("C120YA507"));
        }

        [Theory]
        [InlineData(Lot + "-X05")]   // jaw must be U or L
        [InlineData(Lot + "-U5")]    // C2 steps have two digits
        [InlineData("C220YA504-U05")] // attachment lots carry no aligner step
        [InlineData("C120YA507-U5")] // C1 steps are letters
        [InlineData("ZZ20YA507-U05")]
        [InlineData("C220YA50-U05")]
        [InlineData(Lot + "-")]      // no step after the dash
        public void InvalidAlignerNumbersAreRefusedAndPassThrough(string number)
        {
            // Each converter returns a refused number unchanged, and the step lookup gives an
            // empty string.
            Assert.False(IsValidAlignerNumber(number));
            Assert.Equal(number, ConvertLotNumberToPrintable(number));
            Assert.Equal(number, ConvertAlignerNumberToModelNumber(number));
            Assert.Equal("", GetStepNumberFromAlignerNumber(number));
        }

        [Fact]
        public void CaseExportAndBatchCheckXmlReadBack()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // Upper steps 1-2 and lower step 1 are written as ExportStep U1-2+L1, with one Aligner
            // element per step carrying its printable text.
            GeneratePlaniMaxCaseExportXML(Path.Combine(dir, "case.xml"), "Plan", Lot, new[] { new ExportStepCounter(Jaw.Maxilla, 1, 2), new ExportStepCounter(Jaw.Mandible, 1) });
            var root = XDocument.Load(Path.Combine(dir, "case.xml")).Root;
            Assert.Equal("U1-2+L1", root.Attribute("ExportStep").Value);
            Assert.Equal(new[] { "1234U01", "1234U02", "1234L01" }, root.Elements("Aligner").Select(e => e.Attribute("PrintedTxt").Value));

            GenerateBatchCheckXML(Path.Combine(dir, "B7.xml"), new[] { Aligner, "C220YA507-L05" });
            var log = ParseLog(XDocument.Load(Path.Combine(dir, "B7.xml")));
            // The batch name comes from the file name B7. Workpieces are indexed from 1 in the
            // order given.
            Assert.Equal("B7", log.Name);
            Assert.Equal(new[] { 1, 2 }, log.AllIndices);
            Assert.Equal("C220YA507-L05", log[2].LotNumber);
        }

        /// <summary>
        /// Builds a log for batch B1 with one Workpiece element per piece. Count is numbered from
        /// 1, QRCode holds the lot, and the times are stored as the given text.
        /// </summary>
        static XDocument LogXml(params (string lot, string start, string end)[] pieces) => new XDocument(new XElement(ElementRoot,
            new XElement(ElementBatchInfo, new XAttribute("Number", "B1")),
            pieces.Select((p, i) => new XElement(ElementWorkpiece, new XAttribute("Count", i + 1), new XAttribute("QRCode", p.lot),
                new XElement("StartTime", p.start), new XElement("EndTime", p.end)))));

        [Fact]
        public void LogsFilterIntoDailyAndMonthlyRecords()
        {
            // Times are day/month/year: the first three pieces fall in one month and the fourth in
            // the next, so the filter keeps three.
            var batch = ParseLog(LogXml((Aligner, "03/06/2024 08:00:00", "03/06/2024 08:01:00"), (Aligner, "03/06/2024 09:00:00", "03/06/2024 09:02:00"),
                ("C220YA507-L05", "04/06/2024 08:00:00", "04/06/2024 08:00:02"), ("C220YA507-L06", "05/07/2024 08:00:00", "05/07/2024 08:01:00")));
            var june = FilterLogsInDesignatePeriodOfTime(new[] { batch }, new DateTime(2024, 6, 1), new DateTime(2024, 6, 30));
            Assert.Equal(3, june.Count);

            var daily = new Dictionary<int, LogRecordOrganiser>();
            PutLogsIntoDailyRecords(ref daily, june);
            // Daily keys are yyyyMMdd integers. The first day has two pieces of 1 and 2 minutes, 3
            // minutes in all.
            Assert.Equal(new[] { 20240603, 20240604 }, daily.Keys.OrderBy(k => k));
            Assert.Equal(2, daily[20240603].NumOfProcesses);
            Assert.Equal(3, daily[20240603].WorkingDuration.TotalMinutes, 6);

            // The monthly report checks validity: the 2-second cut is refused.
            var monthly = LogRecordOrganiser.PutRecordsIntoMonthlyReports(daily);
            // The monthly key is the daily key with the day set to 00.
            Assert.Equal("202406, 1, 2, 50.00, 3.00, 1.50" + Environment.NewLine, monthly[20240600].ToFileString());
            // The year-first form is not accepted by TryParseDateTime.
            Assert.False(TryParseDateTime("2024-06-03 08:00:00", out _));
        }

        [Fact]
        public void CellLoadsWorkpiecePrintsLabelFinishesBatchAndFilesLog()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // Builds the folder tree the cell checks, with one ERP folder named after the aligner
            // holding four stub files.
            foreach (string f in new[] { "_Logs/_UpdatedToERP", "00_Data", "01_加工路徑CNC_SCARA", "02_備用標籤列印檔Label", "_FromERP/" + Aligner })
                Directory.CreateDirectory(Path.Combine(root, f));
            string erp = Path.Combine(root, "_FromERP", Aligner);
            foreach (string f in new[] { Aligner + ".CNC", Aligner + ".SCARA", "ToPrint.bmp", "ToPrint.txt" })
                File.WriteAllText(Path.Combine(erp, f), "G01 X1");
            File.WriteAllText(Path.Combine(root, "ToPrint.btw"), "label");
            // The test expects the printer program next to the test binaries to write its
            // arguments into the log beside it. The log is deleted first, so the wait below sees
            // only this run's output.
            string printer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bartend.exe"), printed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bartend.log");
            File.Delete(printed);

            var cell = new PalletPoolClientTool(root, printer);
            Assert.True(cell.DirectoryIsValid);
            // Search matches part of the printable number. Loading refuses the unknown 9999U05 and
            // accepts the lowercase u05 form.
            Assert.Equal(new[] { "1234U05" }, cell.SearchThroughSerialNumberOrText("234"));
            Assert.False(cell.LoadWorkpieceAndPrintLabel("B1", "9999U05"));
            Assert.True(cell.LoadWorkpieceAndPrintLabel("B1", "1234u05"));
            // Loading copies the SCARA program into the path folder and writes a .bat named by the
            // printable number into the label folder.
            Assert.True(File.Exists(Path.Combine(root, "01_加工路徑CNC_SCARA", Aligner + ".SCARA")));
            Assert.True(File.Exists(Path.Combine(root, "02_備用標籤列印檔Label", "1234U05.bat")));
            // The log may appear only after the call returns, so the test polls up to 100 times
            // 100 ms, 10 s in all, for it to be non-empty.
            for (int i = 0; i < 100 && !(File.Exists(printed) && new FileInfo(printed).Length > 0); i++) Thread.Sleep(100);
            Assert.Contains("ToPrint.btw /P", File.ReadAllText(printed));

            // Finishing writes B1.xml to the root expecting one piece, and leaves the batch empty.
            cell.FinishThisBatch("B1");
            var check = XDocument.Load(Path.Combine(root, "B1.xml"));
            Assert.Equal("1", check.Descendants(ElementBatchInfo).Single().Attribute("PiecesExpected").Value);
            Assert.Empty(cell.GetWorkpiecesInBatch("B1"));

            string logFile = Path.Combine(root, "_Logs", "B1.xml");
            LogXml((Aligner, "03/06/2024 08:00:00", "03/06/2024 08:01:00")).Save(logFile);
            // Processing moves the log from _Logs into _UpdatedToERP.
            cell.ProcessLog(cell.GetAllLogsInChronologicalOrder().Single());
            Assert.False(File.Exists(logFile));
            Assert.True(File.Exists(Path.Combine(root, "_Logs", "_UpdatedToERP", "B1.xml")));
        }

        [Fact]
        public void SearchWithoutErpFolderFindsNothing()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // With no folder tree, the cell reports an invalid directory and search returns
            // nothing rather than throwing.
            var cell = new PalletPoolClientTool(root);
            Assert.False(cell.DirectoryIsValid);
            Assert.Empty(cell.SearchThroughSerialNumberOrText("234"));
        }
    }
}
