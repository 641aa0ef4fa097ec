/*
 * Moves workpiece data through a fixed folder tree under one drive root, for a station fed with
 * CNC and SCARA program files. Lot and aligner numbers are validated and turned into printable
 * ids; ERP workpiece folders are found by those ids, copied into working folders, and turned into
 * program files and a label print command for each loaded piece. Loaded lots are collected per
 * named batch in BatchLoader objects that the instance holds until FinishThisBatch writes the
 * batch XML and drops the batch. Log XML files later found in _Logs are parsed back into BatchLog
 * and WorkPieceLog values and moved to _UpdatedToERP. They can then be filtered by time and
 * grouped into daily and monthly LogRecordOrganiser statistics. The six folders are checked once
 * at construction; the log-reading methods do nothing when that check failed, while most
 * lot-number helpers are static and need no drive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BrileDor.PPS
{
    /// <summary>
    /// Instance state is the drive root, the printer path, the shelf life and the open batch
    /// loaders; the lot-number helpers below can be called without any instance.
    /// </summary>
    public class PalletPoolClientTool
    {
        /// <summary>
        /// Capacity of one BatchLoader: Load returns false once 120 entries are held.
        /// </summary>
        public const int MaxNumInBatch = 120;

        /// <summary>
        /// The numeric value of each member indexes AvailableThickness, which is how a style maps
        /// to the last two characters of a lot prefix; reordering members changes that mapping.
        /// </summary>
        public enum AlignerStyle
        {
            Attachment,
            Aligner,
            Retainer,
            Unrecognized,
            UpperZero
        }

        /// <summary>
        /// GetProductType compares only the first two characters of a number with member names, so
        /// only C1, C2 and CA can ever be recognized; Unrecognized must stay last because that loop
        /// stops before the final member.
        /// </summary>
        public enum ProductType
        {
            C1,
            C2,
            CA,
            BreakAway,
            choice,
            Unrecognized
        }

        public enum Jaw
        {
            Maxilla,
            Mandible
        }

        /// <summary>
        /// Describes a run of consecutive steps for one jaw; GeneratePlaniMaxCaseExportXML uses it
        /// to build both the step command string and the per-step Aligner tags.
        /// </summary>
        public struct ExportStepCounter
        {
            private Jaw target;
            private uint stepStart;
            private int numOfStep;
            private int tagStart;
            public ExportStepCounter(Jaw jawGiven, uint start, int num = 1, int tag = -1)
            {
                // A negative tag means the tag numbering starts at stepStart.
                target = jawGiven; stepStart = start; numOfStep = num; tagStart = tag < 0 ? (int)stepStart : tag;
            }

            public string[] GetStepTags(string idLot)
            {
                List<string> stepTags = new List<string>();
                string headerTag = target == Jaw.Maxilla ? "U" : "L";
                for (int i = 0; i < numOfStep; i++)
                {
                    // Example: Maxilla, start 3, two steps, C2 lot gives U03 and U04; for any
                    // other lot the footer is a letter counted from i alone, giving UA and UB
                    // whatever tagStart is.
                    string footerTag = IsProductAligner(idLot) ? String.Format("{0:D2}", tagStart + i) : String.Format("{0}", Convert.ToChar(i + Convert.ToInt32('A')));
                    stepTags.Add(headerTag + footerTag);
                }

                return stepTags.ToArray();
            }

            [Obsolete("Transfer to ERP completely")]
            public string GetStepCommand(string numLot = "")
            {
                // Example: Mandible, start 3, three steps gives L3-5; a single step gives L3 with
                // no range.
                return String.Format("{0}{1}{2}", target == Jaw.Maxilla ? "U" : "L", stepStart, numOfStep <= 1 ? "" : String.Format("-{0}", stepStart + numOfStep - 1));
            }
        }

        /// <summary>
        /// Element names shared by GenerateBatchCheckXML and ParseLog; changing one means files
        /// already written can no longer be read back.
        /// </summary>
        public const string ElementRoot = "Batch";
        public const string ElementBatchInfo = "BatchInfo";
        public const string ElementWorkpiece = "Workpiece";

        /// <summary>
        /// Member names are written verbatim as attribute or child element names in batch files, so
        /// renaming a member changes the file format.
        /// </summary>
        public enum WorkpieceComponent
        {
            QRCode,
            Count,
            StartTime,
            EndTime,
            Alarm
        }

        public enum BatchInfoComponent
        {
            Number,
            PiecesExpected,
            StartTime,
            Alarm
        }

        /// <summary>
        /// Root of the drive; every folder constant is appended to its FullName.
        /// </summary>
        private DirectoryInfo dirPPSBase;

        /// <summary>
        /// Collects lot names in load order for one named batch; duplicates are accepted and count
        /// toward the limit.
        /// </summary>
        internal class BatchLoader
        {
            public BatchLoader(string nameGiven)
            {
                BatchName = nameGiven;
                workpiecesInBatch = new List<string>();
            }

            public string BatchName { get; private set; }
            private List<string> workpiecesInBatch;

            public bool Load (string lotNumber)
            {
                if (workpiecesInBatch.Count == MaxNumInBatch)
                {
                    return false;
                }

                workpiecesInBatch.Add(lotNumber);
                return true;
            }

            public IList<string> GetWorkpieces()
            {
                // Returns a copy, so callers cannot change the loader's own list.
                return new List<string>(workpiecesInBatch);
            }

            /// <summary>
            /// Creates the folder when needed and writes BatchName.xml there through
            /// GenerateBatchCheckXML, replacing any file of that name.
            /// </summary>
            public void GetBatchCheckXML (string pathDir)
            {
                if (!Directory.Exists (pathDir))
                    Directory.CreateDirectory(pathDir);
                GenerateBatchCheckXML (Path.Combine(pathDir, BatchName + ".xml"), workpiecesInBatch);
            }

            public int ContainsWorkpiece(string lotNumber)
            {
                // Returns the 1-based position of the first match, or 0 when the lot is absent,
                // because FindIndex gives -1 for no match.
                return workpiecesInBatch.FindIndex(v => v.Equals(lotNumber)) + 1;
            }
        }

        /// <summary>
        /// Open batches keyed by name; entries are created on demand by the indexer and removed by
        /// FinishThisBatch.
        /// </summary>
        private Dictionary<string, BatchLoader> batchesNowLoading;

        #region - statics & constants -
        public const string LoadingEnd = "EndOfLoading";
        /// <summary>
        /// Base name of the label files: the ToPrint.btw template in the root and the ToPrint.bmp
        /// and ToPrint.txt that each workpiece folder must contain.
        /// </summary>
        public const string NameToPrint = "ToPrint";
        /// <summary>
        /// Folder constants begin with a backslash because they are appended to the root path by
        /// string concatenation.
        /// </summary>
        public const string FolderERP = "\\_FromERP";
        public const string FolderLogs = "\\_Logs";
        public const string FolderProcessedLogs = "\\_Logs\\_UpdatedToERP";
        public const string FolderData = "\\00_Data";
        public const string FolderProgram = "\\01_加工路徑CNC_SCARA";
        public const string FolderLabel = "\\02_備用標籤列印檔Label";
        /// <summary>
        /// Indexed by AlignerStyle value; GenerateRandomLotNumber writes one entry as the final two
        /// characters of a lot prefix, and GetAlignerStyleFromLotNumber maps them back.
        /// </summary>
        private static string[] AvailableThickness = new string[] { "04", "07", "10", "06", "00" };
        /// <summary>
        /// Looked up by digit value in ConvertLotNumberToPrintable, PreprocessNumberOnModel and
        /// SearchThroughSerialNumberOrText; all three must use the same table for scanned tags and
        /// searches to match ERPData keys.
        /// </summary>
        public static string[] NumberInChinese = new string[]
        {
            "0",
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9"
        };
        /// <summary>
        /// How many trailing digits of the decoded serial go on a print, and how many leading
        /// characters IsStandardNumberOnModel and PreprocessNumberOnModel inspect.
        /// </summary>
        public static int NumDigitsFromSerial = 4;
        /// <summary>
        /// Appended to the printed step of attachment-style C1 and C2 numbers.
        /// </summary>
        public static char AttachmentTagMark = '#';

        /// <summary>
        /// Concatenates the type name, the To36Incrementation outputs for year, serial and count,
        /// and the thickness entry for the style. An Unrecognized type falls back to C2, and a
        /// style value beyond the table falls back to index 1. The output depends only on the
        /// arguments.
        /// </summary>
        public static string GenerateRandomLotNumber(ProductType typeProduct = ProductType.C2, int year = 0, int numSerial = 0, int numInThisLot = 5, AlignerStyle style = AlignerStyle.Aligner)
        {
            if (typeProduct == ProductType.Unrecognized)
                typeProduct = ProductType.C2;
            string yearTag = Geometry.Utilities.OtherTools.To36Incrementation(year, 1);
            return String.Format("{0}{1}{2}{3}{4}", typeProduct.ToString(), yearTag, Geometry.Utilities.OtherTools.To36Incrementation(numSerial, 3), Geometry.Utilities.OtherTools.To36Incrementation(numInThisLot, 1), AvailableThickness[((int)style) < AvailableThickness.Length ? (int)style : 1]);
        }

        public static bool IsValidAlignerNumber(string toCheck)
        {
            // Uppercasing first means lowercase input is accepted, and the serial check below only
            // ever sees uppercase letters.
            toCheck = toCheck.ToUpper();
            int indDash = toCheck.IndexOf('-');
            ProductType typeProduct = GetProductType(toCheck);
            if (typeProduct == ProductType.Unrecognized || indDash < 0)
                return false;

            string[] parts = new string[] { toCheck.Substring(0, indDash), toCheck.Remove(0, indDash + 1) };
            // The part before the dash must be exactly 9 characters; ExtractSerialFromLotNumber
            // then reads characters 3 to 5 of it.
            if (parts.First().Length != 9)
                return false;

            string serial = ExtractSerialFromLotNumber(toCheck);
            foreach (char c in serial)
            {
                if (!Char.IsDigit(c) && !Char.IsUpper(c))
                    return false;
            }

            // Only C1 and C2 impose a step format; a recognized CA number passes with anything
            // after the dash.
            if (typeProduct == ProductType.C1 || typeProduct == ProductType.C2)
            {
                string stepPart = parts.Last();
                if (stepPart.Length == 0 || (stepPart.First() != 'U' && stepPart.First() != 'L'))
                    return false;
                // C2 numbers need a jaw letter plus two digits, such as U05, and may not carry the
                // Attachment thickness tag.
                if (IsProductAligner(parts.First()))
                {
                    if (GetAlignerStyleFromLotNumber(parts.First()) == AlignerStyle.Attachment)
                        return false;
                    if (stepPart.Length != 3)
                        return false;
                    for (int i = 1; i < stepPart.Length; i++)
                    {
                        if (!Char.IsDigit(stepPart[i]))
                            return false;
                    }
                }
                else
                {
                    // C1 numbers need a jaw letter plus one capital letter, such as LA, which is
                    // the form GetStepTags produces for non-C2 lots.
                    if (stepPart.Length != 2)
                        return false;
                    if (Convert.ToInt32(stepPart.Last()) < Convert.ToInt32('A') || Convert.ToInt32(stepPart.Last()) > Convert.ToInt32('Z'))
                        return false;
                }
            }
            return true;
        }

        [Obsolete("Renamed into IsValidAlignerNumber")]
        public static bool IsValidLotNumber(string toCheck)
        {
            return IsValidAlignerNumber(toCheck);
        }

        public static string ConvertAlignerNumberToModelNumber(string numAligner)
        {
            if (!IsValidAlignerNumber(numAligner))
                return numAligner;
            // The two characters before the dash are the thickness tag and are replaced by M2, so
            // a prefix ending in 07 followed by -U05 becomes one ending in M2 followed by -U05.
            // Invalid input is returned unchanged.
            int indToReplace = numAligner.IndexOf('-') - 2;
            return numAligner.Remove(indToReplace, 2).Insert(indToReplace, "M2");
        }

        internal static AlignerStyle GetAlignerStyleFromLotNumber(string numberLot)
        {
            // Compares the last two characters with the AvailableThickness entry at each style's
            // index; a tag not in the table gives Unrecognized. Callers pass the part before the
            // dash, because a full aligner number would end in step characters instead.
            string thicknessTag = numberLot.Substring(numberLot.Length - 2);
            foreach (AlignerStyle itemStyle in Enum.GetValues(typeof(AlignerStyle)))
            {
                if ((int)itemStyle < AvailableThickness.Length && thicknessTag.Equals(AvailableThickness[(int)itemStyle]))
                    return itemStyle;
            }
            return AlignerStyle.Unrecognized;
        }

        public static bool IsProductAligner(string numberLot)
        {
            // Only the C2 prefix counts as an aligner, and the length check also requires at least
            // one character after it.
            if (numberLot.Length > 2 && numberLot.Substring(0, 2).Equals("C2"))
                return true;
            return false;
        }

        internal static ProductType GetProductType(string numberModel)
        {
            if (numberModel.Length >= 2)
            {
                string typeTag = numberModel.Substring(0, 2);
                // Stops one short of the member count, so Unrecognized itself is never matched.
                for (int i = 0; i < Enum.GetValues(typeof(ProductType)).Length - 1; i++)
                {
                    if (typeTag.Equals(((ProductType)i).ToString()))
                        return (ProductType)i;
                }
            }
            return ProductType.Unrecognized;
        }

        public static string GetStepNumberFromAlignerNumber(string numAligner)
        {
            // Returns everything after the first dash, or an empty string for numbers that fail
            // IsValidAlignerNumber.
            int indDash = numAligner.IndexOf("-");
            if (indDash < 0 || !IsValidAlignerNumber(numAligner))
                return string.Empty;
            if (numAligner.Length <= indDash)
                return "";
            return numAligner.Substring(indDash + 1);
        }

        private static string GetLotNumberFromAlignerNumber(string numAligner)
        {
            string stepNumber = GetStepNumberFromAlignerNumber(numAligner);
            if (stepNumber.Length == 0)
                return numAligner;
            // Strips the dash and step, so a number ending in -U05 loses those four characters; if
            // there is no step, the input is returned unchanged.
            return numAligner.Replace("-" + stepNumber, "");
        }

        private static string ExtractSerialFromLotNumber(string toCheck)
        {
            // Fixed positions 3 to 5; the input must have at least 6 characters, which a valid
            // number always has.
            return toCheck.Substring(3, 3);
        }

        public static string ConvertLotNumberToPrintable(string numModel)
        {
            if (!IsValidAlignerNumber(numModel))
                return numModel;
            string digits = GetDigitsToPrintFromAlignerNumber(numModel);
            string printable = string.Empty;
            // Each decoded serial digit is replaced by its NumberInChinese entry, and then the
            // printable step is appended.
            for (int i = 0; i < digits.Length; i++)
                printable += NumberInChinese[Convert.ToInt32(Char.GetNumericValue(digits[i]))];
            printable += GenerateStepNumberToPrint(numModel);
            return printable;
        }

        public static string ConvertLotNumberToPrintable_Digit(string numModel)
        {
            if (!IsValidAlignerNumber(numModel))
                return numModel;
            // Same as ConvertLotNumberToPrintable but keeps the plain digits; WorkPieceLog sorting
            // and the label .bat file name both use this form.
            return GetDigitsToPrintFromAlignerNumber(numModel) + GenerateStepNumberToPrint(numModel);
        }

        private static string GetDigitsToPrintFromAlignerNumber(string numAligner)
        {
            string serial = ExtractSerialFromLotNumber(numAligner);
            // The From36Incrementation result is padded to at least five digits, and only the last
            // NumDigitsFromSerial are kept: 1234 becomes 01234 and then 1234, while 123456 becomes
            // 3456.
            string serialInDigits = String.Format("{0:D5}", Geometry.Utilities.OtherTools.From36Incrementation(serial));
            string digits = string.Empty;
            for (int i = serialInDigits.Length - NumDigitsFromSerial; i < serialInDigits.Length; i++)
                digits += serialInDigits[i].ToString();
            return digits;
        }

        private static string GenerateStepNumberToPrint(string numAligner)
        {
            string stepNumber = GetStepNumberFromAlignerNumber(numAligner);
            ProductType typeProduct = GetProductType(numAligner);
            // C1 and C2 keep the full step, such as U05, plus the attachment mark. The public
            // converters first require IsValidAlignerNumber, which rejects C2 attachment numbers,
            // so through them only C1 numbers can get the mark.
            if (typeProduct == ProductType.C1 || typeProduct == ProductType.C2)
                return stepNumber + (GetAlignerStyleFromLotNumber(GetLotNumberFromAlignerNumber(numAligner)) == AlignerStyle.Attachment ? AttachmentTagMark.ToString() : "");
            // Any other recognized type, which in practice means CA, prints the last letter of the
            // type name plus the last two step characters: step U12 becomes A12.
            if (typeProduct != ProductType.Unrecognized)
                return typeProduct.ToString().Last().ToString() + (stepNumber.Length >= 2 ? stepNumber.Substring(stepNumber.Length - 2) : stepNumber);
            return string.Empty;
        }

        /// <summary>
        /// Chooses whether ConvertDateToIntTag keeps the day (yyyyMMdd) or zeroes it (yyyyMM00).
        /// </summary>
        public enum RecordStyle
        {
            Daily,
            Monthly
        }

        /// <summary>
        /// Record of one processed workpiece. Its ordering decides which entries count as
        /// duplicates in the SortedSets used by FilterLogsInDesignatePeriodOfTime and
        /// LogRecordOrganiser.
        /// </summary>
        public struct WorkPieceLog : IComparable<WorkPieceLog>
        {
            internal WorkPieceLog (string givenLot, DateTime timeStart, DateTime timeEnd, string givenAlarm = "")
            {
                LotNumber = givenLot;
                Start = timeStart;
                End = timeEnd;
                Alarm = givenAlarm;
            }

            public string LotNumber { get; private set; }
            public DateTime Start { get; private set; }
            public DateTime End { get; private set; }

            public double DurationInSeconds { get
                {
                    // Negative when End precedes Start, and zero for two default times.
                    return new TimeSpan(End.Ticks - Start.Ticks).TotalSeconds;
                } }
            public string Alarm { get; private set; }

            public override string ToString()
            {
                return String.Format("{0}: {1:0.000} sec(s), {2}", LotNumber, DurationInSeconds, Alarm);
            }

            public int CompareTo(WorkPieceLog other)
            {
                // Orders by the digit-printable id and then by Start, so two logs of the same lot
                // with the same start compare equal and a SortedSet keeps only one of them. Lot
                // numbers that fail validation are compared by their raw text.
                string id = ConvertLotNumberToPrintable_Digit(LotNumber);
                string idOther = ConvertLotNumberToPrintable_Digit(other.LotNumber);
                if (id.Equals(idOther))
                    return Start.CompareTo(other.Start);
                return id.CompareTo(idOther);
            }
        }

        /// <summary>
        /// Parsed content of one batch log file: workpiece logs keyed by their Count index, plus
        /// the earliest start and the latest end seen.
        /// </summary>
        public struct BatchLog
        {
            internal BatchLog(string givenName, string givenAlarm = "")
            {
                Name = givenName;
                WorkpiecesInBatch = new Dictionary<int, WorkPieceLog>();
                Alarm = givenAlarm;
                DateTime dateNow = DateTime.Now;
                // Start is seeded with today's date in a doubled year, far later than any real
                // start, so the first workpiece with a set start replaces it. End is seeded with
                // DateTime.MinValue for the same reason.
                Start = new DateTime(2 * dateNow.Year, dateNow.Month, dateNow.Day);
                End = new DateTime();
            }

            public string Name { get; private set; }
            public WorkPieceLog this[int ind] { get
                {
                    // A missing index yields a default WorkPieceLog rather than an exception.
                    if (WorkpiecesInBatch.ContainsKey(ind))
                        return WorkpiecesInBatch[ind];
                    return new WorkPieceLog();
                } }

            public int[] AllIndices { get
                {
                    // The null check covers a default BatchLog, such as the one ParseLog returns
                    // when there is no BatchInfo element.
                    if (WorkpiecesInBatch == null || WorkpiecesInBatch.Count == 0)
                        return new int[0];
                    return WorkpiecesInBatch.Keys?.ToArray();
                } }
            private Dictionary<int, WorkPieceLog> WorkpiecesInBatch;

            public DateTime Start { get; private set; }
            public DateTime End { get; private set; }
            internal bool AddWorkpiece(int ind, WorkPieceLog log)
            {
                // A duplicate index is rejected and the first entry is kept; workpieces with an
                // unset start time never lower Start.
                if (WorkpiecesInBatch.ContainsKey(ind))
                    return false;
                WorkpiecesInBatch.Add(ind, log);
                if (!log.Start.Equals(new DateTime()) && log.Start < Start)
                    Start = log.Start;
                if (log.End > End)
                    End = log.End;
                return true;
            }

            public string Alarm { get; private set; }

            public override string ToString()
            {
                StringBuilder stringPased = new StringBuilder();
                stringPased.AppendLine(string.Format("{0}: {1}", Name, Alarm));
                foreach (int ind in AllIndices)
                    stringPased.AppendLine(String.Format("{0,5}: {1}", ind, this[ind].ToString()));
                return stringPased.ToString();
            }
        }
        #endregion - statics & constants -

        #region - misc. -
        internal string PPSDriverPath { get { return dirPPSBase.FullName; } }

        /// <summary>
        /// Reading an unknown batch name creates and stores an empty loader, so this getter has a
        /// side effect; GetWorkpiecesInBatch checks the key first to avoid that.
        /// </summary>
        internal BatchLoader this[string nameBatch]
        {
            get
            {
                if (!batchesNowLoading.ContainsKey(nameBatch))
                    batchesNowLoading.Add(nameBatch, new BatchLoader(nameBatch));
                return batchesNowLoading[nameBatch];
            }
        }

        /// <summary>
        /// Returns the dictionary's live key collection, not a copy; adding or finishing a batch
        /// while it is being enumerated makes the enumeration throw.
        /// </summary>
        internal IEnumerable<string> BatchNamesAvailable { get { return batchesNowLoading?.Keys; } }

        public IList<string> GetWorkpiecesInBatch(string nameBatch)
        {
            if (!batchesNowLoading.ContainsKey(nameBatch))
                return new List<string>();
            return this[nameBatch].GetWorkpieces();
        }

        internal Dictionary<string, DirectoryInfo> ERPData
        {
            get
            {
                try
                {
                    // Rescans _FromERP on every read and keys each workpiece folder by its
                    // printable name, the same form PreprocessNumberOnModel produces from a
                    // scanned tag. Any I/O failure, including a missing folder, yields null
                    // instead of an exception.
                    DirectoryInfo dirERPData = new DirectoryInfo(dirPPSBase.FullName + FolderERP);
                    Dictionary<string, DirectoryInfo> NamePathListOfWorkpieces = new Dictionary<string, DirectoryInfo>();
                    foreach (DirectoryInfo itemFolderWorkpiece in dirERPData.EnumerateDirectories())
                    {
                        // Folder names that are not valid aligner numbers are kept as they are.
                        // Names whose first NumDigitsFromSerial characters contain no ASCII letter
                        // are uppercased.
                        string itemName = ConvertLotNumberToPrintable(itemFolderWorkpiece.Name);
                        if (IsStandardNumberOnModel(itemName))
                            itemName = itemName.ToUpper();
                        if (NamePathListOfWorkpieces.ContainsKey(itemName))
                        {
                            // When two folders map to the same key, the one with the later
                            // LastWriteTime wins and the older one is skipped.
                            if (new TimeSpan(itemFolderWorkpiece.LastWriteTime.Ticks - NamePathListOfWorkpieces[itemName].LastWriteTime.Ticks).TotalSeconds < 0)
                                continue;
                            NamePathListOfWorkpieces.Remove(itemName);
                        }
                        NamePathListOfWorkpieces.Add(itemName, itemFolderWorkpiece);
                    }
                    return NamePathListOfWorkpieces;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Executable started by PrintLabel and written into each label .bat file.
        /// </summary>
        public string PrinterPath { get; set; }
        #endregion - misc. -
        /// <summary>
        /// The six subfolders that must all exist under the root for the drive to count as valid.
        /// </summary>
        private string[] GetListOfFolders()
        {
            return new string[]
            {
                FolderLogs,
                FolderProcessedLogs,
                FolderData,
                FolderProgram,
                FolderLabel,
                FolderERP
            };
        }

        #region - Functions initOnly() -
        /// <summary>
        /// Validation happens once here, and DirectoryIsValid is not recomputed if folders appear
        /// or vanish later. A zero shelf life, including the default argument, means
        /// ShelfLifeDefault of 30 days. Expired data is purged at construction only when all
        /// folders exist.
        /// </summary>
        internal PalletPoolClientTool(string infoPPSDrive, string pathPrinterGiven = "C:\\Program Files\\Seagull\\BarTender Suite\\bartend.exe", TimeSpan shelfLifeGiven = new TimeSpan())
        {
            dirPPSBase = new DirectoryInfo(infoPPSDrive);
            DirectoryIsValid = IsValidDirectory();
            batchesNowLoading = new Dictionary<string, BatchLoader>();
            PrinterPath = pathPrinterGiven;
            DataShelfLife = shelfLifeGiven.TotalSeconds == 0 ? ShelfLifeDefault : shelfLifeGiven;
            if (DirectoryIsValid)
                CleanOutdatedData();
        }

        private bool IsValidDirectory()
        {
            foreach (string pathFolder in GetListOfFolders())
            {
                if (!Directory.Exists(dirPPSBase.FullName + pathFolder))
                    return false;
            }
            return true;
        }

        internal bool DirectoryIsValid { get; set; }
        #endregion - functions initOnly() -

        #region - actions that would generate photons -
        internal bool LoadWorkpieceAndPrintLabel(string nameBatch, string numOnModel, bool toUseBatchLoader = true)
        {
            // Order matters: the ERP folder is copied into 00_Data first, then its files are
            // checked, then the lot is recorded in the batch, and only then are program files
            // copied and the label printed.
            DirectoryInfo dirWorkpiece = RequestERPOfWorkpieceData(numOnModel);
            if (dirWorkpiece == null)
                return false;

            // The && short-circuits, so a workpiece with missing files is never added to the
            // batch. A full batch returns false after the ERP copy has already been made.
            bool wasFilesGood = ConfirmMandatoryFilesExist(dirWorkpiece) && (toUseBatchLoader ? this[nameBatch].Load(dirWorkpiece.Name) : true);
            if (!wasFilesGood)
                return wasFilesGood;

            string argumentPrint = TransferDataAndOutputPrintArgument(dirWorkpiece);
            // Without the batch loader, the program files and the .bat are still produced, but no
            // label is printed.
            if (toUseBatchLoader)
                PrintLabel(argumentPrint);

            return wasFilesGood;
        }

        /// <summary>
        /// Printable 將轉中文：0-9 將轉及 C1/C2/CA 仍不會轉換
        /// </summary>
        internal string PreprocessNumberOnModel(string numOnModel)
        {
            string upperCaseLot = numOnModel.ToUpper();
            // Non-standard input comes back with its original casing; standard input is
            // uppercased, matching the uppercased ERPData keys.
            if (!IsStandardNumberOnModel(upperCaseLot))
                return numOnModel;
            string preprocessedNumber = string.Empty;
            for (int i = 0; i < upperCaseLot.Length; i++)
            {
                // Only digits within the first NumDigitsFromSerial positions are mapped, so with 4
                // a tag such as 1234U05 leaves U05 untouched.
                if (i < NumDigitsFromSerial && Char.IsDigit(upperCaseLot[i]))
                    preprocessedNumber += NumberInChinese[Convert.ToInt32(Char.GetNumericValue(upperCaseLot[i]))];
                else
                    preprocessedNumber += upperCaseLot[i].ToString();
            }
            return preprocessedNumber;
        }

        public static bool IsStandardNumberOnModel(string numOnModel)
        {
            // True when the string has at least NumDigitsFromSerial characters and none of the
            // first ones is an ASCII letter; any other character, including a non-ASCII letter,
            // passes.
            if (numOnModel.Length < NumDigitsFromSerial)
                return false;
            for (int i = 0; i < NumDigitsFromSerial; i++)
            {
                if (Convert.ToInt32(numOnModel[i]) >= Convert.ToInt32('a') && Convert.ToInt32(numOnModel[i]) <= Convert.ToInt32('z'))
                    return false;
                if (Convert.ToInt32(numOnModel[i]) >= Convert.ToInt32('A') && Convert.ToInt32(numOnModel[i]) <= Convert.ToInt32('Z'))
                    return false;
            }
            return true;
        }

        internal bool ConfirmMandatoryFilesExist(DirectoryInfo dirWorkpiece)
        {
            // Requires the folder-named .CNC and .SCARA files plus ToPrint.bmp and ToPrint.txt.
            // Every check runs, and the results are combined with &=.
            bool isGood = true;
            string[] extensionsToCheck = new string[] { ".CNC", ".SCARA" };
            foreach (string extend in extensionsToCheck)
                isGood &= File.Exists(dirWorkpiece?.ToString() + "\\" + dirWorkpiece.Name + extend);
            foreach (string extend in new string[] { ".bmp", ".txt" })
                isGood &= File.Exists(dirWorkpiece?.ToString() + "\\" + NameToPrint + extend);
            return isGood;
        }

        internal void FinishThisBatch(string nameBatch)
        {
            // Writes nameBatch.xml into the root and then forgets the batch. An unknown name is
            // first created by the indexer, so an XML with zero pieces is written.
            this[nameBatch].GetBatchCheckXML(dirPPSBase.FullName);
            batchesNowLoading.Remove(nameBatch);
        }
        #endregion - actions that would generate photons -

        #region - actions on container files -
        internal DirectoryInfo RequestERPOfWorkpieceData(string tagOnMod)
        {
            // The tag is normalised the same way as ERPData keys before lookup.
            tagOnMod = PreprocessNumberOnModel(tagOnMod);
            Dictionary<string, DirectoryInfo> NamePathListOfWorkpieces = ERPData;
            if (NamePathListOfWorkpieces != null && NamePathListOfWorkpieces.ContainsKey(tagOnMod))
            {
                DirectoryInfo dirOriginal = new DirectoryInfo(NamePathListOfWorkpieces[tagOnMod].FullName);

                // Copies only top-level files into 00_Data under the ERP folder's name,
                // overwriting earlier copies. A failed copy is logged and skipped, so the returned
                // folder can lack files; ConfirmMandatoryFilesExist then catches that for the
                // required ones.
                string destPath = Path.Combine(dirPPSBase.FullName, "00_Data", dirOriginal.Name);
                if (!Directory.Exists(destPath))
                    Directory.CreateDirectory(destPath);
                foreach (FileInfo itemFile in dirOriginal.EnumerateFiles())
                {
                    try
                    {
                        File.Copy(itemFile.FullName, destPath + "\\" + itemFile.Name, true);
                    }
                    catch (Exception what)
                    {
                        Console.WriteLine("[ RequestERPOfWorkpieceData: exception while copying files, {0} ]", what.Message);
                    }
                }
                return new DirectoryInfo(destPath);
            }
            // Null covers both an unreadable ERP folder and an unknown tag.
            return null;
        }

        internal IList<string> SearchThroughSerialNumberOrText(string numSerial)
        {
            // Inputs shorter than NumDigitsFromSerial - 1, that is 3 characters, return nothing.
            if (numSerial.Length < NumDigitsFromSerial - 1)
                return new List<string>();

            string convertedToTag = string.Empty;
            string originalTxt = numSerial;
            foreach (char c in originalTxt)
            {
                if (Char.IsDigit(c))
                    convertedToTag += NumberInChinese[Convert.ToInt32(Char.GetNumericValue(c))];
            }

            // If every character was a digit, the mapped form is used to match ERPData keys;
            // otherwise the text is searched exactly as given.
            if (numSerial.Length != convertedToTag.Length)
                convertedToTag = numSerial;

            // Substring match over all keys, so 123 matches every key that contains 123; a null
            // ERPData gives an empty list.
            IEnumerable<string> searchResult = from key in (ERPData?.Keys ?? Enumerable.Empty<string>()) where key.Contains(convertedToTag) select key;
            return searchResult.ToList();
        }

        private string TransferDataAndOutputPrintArgument(DirectoryInfo dirWorkpiece)
        {
            // Copies the .CNC and .SCARA files into the program folder, overwriting older copies;
            // the copied CNC is scanned by AlertSignificantCollision, which only logs to the
            // console.
            string dataFileName = "\\" + dirWorkpiece.Name + ".CNC";
            string targetPath = dirPPSBase.FullName + FolderProgram;
            File.Copy(dirWorkpiece.FullName + dataFileName, targetPath + dataFileName, true);
            if (AlertSignificantCollision(targetPath + dataFileName))
                Console.WriteLine("- {0}: significant collision ({0} 碰撞過多，需檢查路徑)", dirWorkpiece.Name);

            dataFileName = "\\" + dirWorkpiece.Name + ".SCARA";
            targetPath = dirPPSBase.FullName + FolderProgram;
            File.Copy(dirWorkpiece.FullName + dataFileName, targetPath + dataFileName, true);

            // The ToPrint.btw template from the root is copied into the workpiece folder, so each
            // print job opens its own copy.
            string fileNameToPrint = dirPPSBase.FullName + "\\" + NameToPrint + ".btw";
            string copyFileToPrint = dirWorkpiece.FullName + "\\" + NameToPrint + ".btw";
            File.Copy(fileNameToPrint, copyFileToPrint, true);
            // The arguments name that copy with /F and request printing with /P. The same command
            // line is saved as a .bat in the label folder, named by the digit-printable id, so a
            // label can be reprinted later.
            string arguments = string.Format("/F=\"{0}\" /P", copyFileToPrint);
            File.WriteAllText(dirPPSBase.FullName + "\\02_備用標籤列印檔Label\\" + ConvertLotNumberToPrintable_Digit(dirWorkpiece.Name) + ".bat",
                string.Format("\"{0}\" {1}", PrinterPath, arguments));
            return arguments;
        }
        #endregion - actions on container files -

        #region - printing -
        internal static bool AlertSignificantCollision(string pathCNCFile)
        {
            // True when the CNC text contains the substring G04 anywhere.
            return File.ReadAllText(pathCNCFile).Contains("G04");
        }

        private void PrintLabel(string arguments)
        {
            // If the configured executable is missing, nothing is printed and no error is raised;
            // the process is started without waiting for it to finish.
            if (File.Exists (PrinterPath))
                System.Diagnostics.Process.Start(PrinterPath, arguments);
        }
        #endregion - printing -

        #region - data expire -
        internal TimeSpan DataShelfLife { get; set; }
        public static readonly TimeSpan ShelfLifeDefault = new TimeSpan(30, 0, 0, 0);

        /// <summary>
        /// Only these three working folders are purged; _FromERP and _Logs are left alone.
        /// </summary>
        internal string[] GetFoldersToClean()
        {
            return new string[] { FolderData, FolderProgram, FolderLabel };
        }

        internal void CleanOutdatedData()
        {
            foreach (string itemPath in GetFoldersToClean())
            {
                string absPath = PPSDriverPath + itemPath;
                // ToArray takes a snapshot of the listing before anything is deleted. Age is
                // measured from LastWriteTime: with the 30-day default, an entry last written 31
                // days ago is deleted, and a directory goes with all its contents.
                foreach (FileInfo itemFile in new DirectoryInfo(absPath).EnumerateFiles().ToArray())
                {
                    if (new TimeSpan(DateTime.Now.Ticks - itemFile.LastWriteTime.Ticks).TotalSeconds > DataShelfLife.TotalSeconds)
                        File.Delete(itemFile.FullName);
                }
                foreach (DirectoryInfo itemDir in new DirectoryInfo(absPath).EnumerateDirectories().ToArray())
                {
                    if (new TimeSpan(DateTime.Now.Ticks - itemDir.LastWriteTime.Ticks).TotalSeconds > DataShelfLife.TotalSeconds)
                        Directory.Delete(itemDir.FullName, true);
                }
            }
        }
        #endregion - data expire -

        #region - transfer to ATM -
        /// <summary>
        /// UTF-16 encoding shared by both XML writers.
        /// </summary>
        internal static readonly Encoding XmlEncoding = Encoding.Unicode;

        /// <summary>
        /// Member names are written verbatim as attribute names, so renaming a member changes the
        /// output file.
        /// </summary>
        public enum PlaniMaxRootAttribute
        {
            DispatchId,
            LotId,
            TreatmentPlan
        }

        public enum PlaniMaxAlignerAttribute
        {
            ModelId,
            PrintedTxt
        }

        /// <summary>
        /// Writes one root element that carries the lot id as both DispatchId and LotId, then one
        /// Aligner child per step tag.
        /// </summary>
        public static void GeneratePlaniMaxCaseExportXML(string pathOutput, string TreatmentPlan, string LotId, IEnumerable<ExportStepCounter> ExportStep)
        {
            XmlWriterSettings writerSetting = new XmlWriterSettings();
            writerSetting.Indent = true;
            writerSetting.Encoding = XmlEncoding;

            using (XmlWriter writer = XmlWriter.Create (pathOutput, writerSetting))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("root");
                writer.WriteAttributeString(PlaniMaxRootAttribute.DispatchId.ToString(), LotId);
                writer.WriteAttributeString(PlaniMaxRootAttribute.LotId.ToString(), LotId);
                writer.WriteAttributeString(PlaniMaxRootAttribute.TreatmentPlan.ToString(), TreatmentPlan);

                // All step commands must be known before any child element is written, because
                // root's attributes have to come before its children; hence the two loops.
                string processStack = string.Empty;
                List<string> stepTags = new List<string>();
                for (int i = 0; i < ExportStep.Count(); i++)
                {
                    ExportStepCounter toCheck = ExportStep.ElementAt(i);
                    // Commands are joined with +, so Maxilla steps 1–3 and Mandible steps 1–3 give
                    // U1-3+L1-3.
                    processStack += (i > 0 ? "+" : "") + toCheck.GetStepCommand();
                    AlignerStyle styleGiven = GetAlignerStyleFromLotNumber(LotId);
                    stepTags.AddRange(toCheck.GetStepTags(LotId));
                }
                writer.WriteAttributeString("ExportStep", processStack);

                for (int i = 0; i < stepTags.Count; i++)
                {
                    writer.WriteStartElement("Aligner");
                    // ModelId is the lot id, a dash and the tag, such as the lot followed by -U03.
                    // PrintedTxt is its printable form, and an id that fails IsValidAlignerNumber
                    // is written unchanged.
                    string stepIdentityNumber = LotId + "-" + stepTags[i];
                    writer.WriteAttributeString(PlaniMaxAlignerAttribute.ModelId.ToString(), stepIdentityNumber);
                    writer.WriteAttributeString(PlaniMaxAlignerAttribute.PrintedTxt.ToString(), ConvertLotNumberToPrintable(stepIdentityNumber));
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
        }
        #endregion - transfer to ATM -

        #region - batch check -
        public static void GenerateBatchCheckXML(string pathOutput, IList<string> numbersInBatch)
        {
            FileInfo pathInfo = new FileInfo(pathOutput);
            // The batch name is the file name without its extension, so B01.xml gives B01.
            string NameBatch = pathInfo.Name.Remove(pathInfo.Name.IndexOf(pathInfo.Extension));
            Console.WriteLine("[ GenerateBatchCheckXML: {0} ]", NameBatch);

            XmlWriterSettings writerSetting = new XmlWriterSettings();
            writerSetting.Indent = true;
            writerSetting.Encoding = XmlEncoding;

            using (XmlWriter writer = XmlWriter.Create(pathOutput, writerSetting))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(ElementRoot);
                writer.WriteStartElement(ElementBatchInfo);
                writer.WriteAttributeString(BatchInfoComponent.Number.ToString(), NameBatch);
                writer.WriteAttributeString(BatchInfoComponent.PiecesExpected.ToString(), numbersInBatch.Count.ToString());
                writer.WriteEndElement();

                for (int i = 0; i < numbersInBatch.Count; i++)
                {
                    string numLot = numbersInBatch[i];
                    writer.WriteStartElement(ElementWorkpiece);
                    // Count is 1-based in list order; ParseLog later uses it as the BatchLog key.
                    writer.WriteAttributeString(WorkpieceComponent.Count.ToString(), (i + 1).ToString());
                    writer.WriteAttributeString(WorkpieceComponent.QRCode.ToString(), numLot);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
        }
        #endregion - batch check -

        #region - log and ERP -
        internal static BatchLog ParseLog(XDocument docLog)
        {
            // Reads the batch check format back, together with an Alarm attribute on BatchInfo and
            // StartTime, EndTime or Alarm children on each Workpiece, which the writer above does
            // not produce.
            IEnumerable<XElement> batchInfo = docLog.Descendants().Where(item => item.Name.ToString().Equals(ElementBatchInfo));
            if (batchInfo.Count() == 0)
                return new BatchLog();
            XElement eleBatch = batchInfo.First();
            // The Number attribute must be present or this line throws; the batch Alarm is
            // optional and is null when absent.
            BatchLog logParsed = new BatchLog(eleBatch.Attribute(BatchInfoComponent.Number.ToString()).Value, eleBatch.Attribute(BatchInfoComponent.Alarm.ToString())?.Value);

            foreach (XElement itemEle in docLog.Descendants().Where(item => item.Name.ToString().Equals(ElementWorkpiece)))
            {
                string numLot = itemEle.Attribute(WorkpieceComponent.QRCode.ToString()).Value;
                int count = int.Parse(itemEle.Attribute(WorkpieceComponent.Count.ToString()).Value);
                DateTime timeStart = new DateTime(), timeEnd = new DateTime();
                string alarmMsg = string.Empty;
                // When an EndTime child exists, StartTime is read too, and a missing StartTime
                // then throws. Without EndTime, an Alarm child supplies the message and both times
                // stay default, which IsValidWorkpieceRecord rejects. Times that fail to parse
                // also stay default, because the TryParseDateTime result is ignored.
                if (itemEle.Element(WorkpieceComponent.EndTime.ToString()) != null)
                {
                    TryParseDateTime(itemEle.Element(WorkpieceComponent.StartTime.ToString()).Value, out timeStart);
                    TryParseDateTime(itemEle.Element(WorkpieceComponent.EndTime.ToString()).Value, out timeEnd);
                }
                else if (itemEle.Element(WorkpieceComponent.Alarm.ToString()) != null)
                    alarmMsg = itemEle.Element(WorkpieceComponent.Alarm.ToString()).Value;

                // A repeated Count value keeps only the first workpiece.
                logParsed.AddWorkpiece(count, new WorkPieceLog(numLot, timeStart, timeEnd, alarmMsg));
            }

            return logParsed;
        }

        public static bool TryParseDateTime(string target, out DateTime data)
        {
            data = new DateTime();
            // Accepts only dd/MM/yyyy HH:mm:ss, so 05/03/2024 14:07:09 gives 5 March 2024,
            // 14:07:09. Non-numeric or out-of-range parts, such as month 13, throw inside the try
            // and become false; on failure data stays the default DateTime.
            if (target.Length == 19 && target[2] == '/' && target[5] == '/' && target[10] == ' ' && target[13] == ':' && target[16] == ':')
            {
                try
                {
                    data = new DateTime(Convert.ToInt32(target.Substring(6, 4)), Convert.ToInt32(target.Substring(3, 2)), Convert.ToInt32(target.Substring(0, 2)), Convert.ToInt32(target.Substring(11, 2)), Convert.ToInt32(target.Substring(14, 2)), Convert.ToInt32(target.Substring(17, 2)));
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        internal IEnumerable<FileInfo> GetAllLogsInChronologicalOrder()
        {
            if (!DirectoryIsValid)
                return new List<FileInfo>();
            // Only .xml files in _Logs, oldest write first, with a case-sensitive extension test;
            // the query runs lazily each time it is enumerated.
            return from info in new DirectoryInfo(dirPPSBase.FullName + FolderLogs).GetFiles() where info.Extension.Equals(".xml") orderby info.LastWriteTime select info;
        }

        internal void ProcessLog(FileInfo target)
        {
            if (!DirectoryIsValid)
                return;

            // Any failure while loading, parsing or moving is swallowed, and the file stays in
            // _Logs, so GetAllLogsInChronologicalOrder returns it again on the next pass.
            try
            {
                XDocument doc = XDocument.Load(target.FullName);
                BatchLog logParsed = ParseLog(doc);

                UpdateLogToERP(logParsed);
                string targetPath = dirPPSBase.FullName + "\\_Logs\\_UpdatedToERP\\" + target.Name;
                // A file of the same name already in _UpdatedToERP is deleted first, because
                // MoveTo fails when the target exists.
                if (File.Exists(targetPath))
                    File.Delete(targetPath);
                target.MoveTo(targetPath);
            }
            catch (Exception)
            {
            }
        }

        private void UpdateLogToERP(BatchLog target)
        {
            // Only writes the parsed log to the console; ProcessLog still moves the file
            // afterwards.
            Console.WriteLine("[ UpdateToERP: {0}{1} ]", Environment.NewLine, target.ToString());
        }

        /// <summary>
        /// Inclusive limits, in seconds, for a valid workpiece run; used by IsValidWorkpieceRecord.
        /// </summary>
        internal static int[] DurationRange = new int[] { 5, 500 };
        public static int ConvertDateToIntTag(DateTime dateGiven, RecordStyle styleGiven = RecordStyle.Daily)
        {
            // 5 March 2024 gives 20240305 in daily style and 20240300 in monthly style; dividing a
            // monthly tag by 100 gives 202403.
            return dateGiven.Year * 10000 + dateGiven.Month * 100 + (styleGiven == RecordStyle.Daily ? dateGiven.Day : 0);
        }

        public static bool IsValidWorkpieceRecord(WorkPieceLog logToRead)
        {
            // A record counts only with a valid aligner number, both times set, a duration from 5
            // to 500 seconds (4.9 fails, 500 passes) and empty alarm text.
            if (!IsValidAlignerNumber(logToRead.LotNumber))
                return false;
            if (logToRead.Start.Equals(new DateTime()) || logToRead.End.Equals(new DateTime()))
                return false;
            if (logToRead.DurationInSeconds < DurationRange[0] || logToRead.DurationInSeconds > DurationRange[1])
                return false;
            if (!logToRead.Alarm.Equals(string.Empty))
                return false;
            return true;
        }

        public static void PutLogsIntoDailyRecords(ref Dictionary<int, LogRecordOrganiser> collective, ICollection<WorkPieceLog> logsToOrganize)
        {
            // Groups logs by the day of their start time and creates one organiser per day on
            // first use. These daily organisers ignore validity, so filtering happens later in
            // PutRecordsIntoMonthlyReports.
            foreach (WorkPieceLog itemLog in logsToOrganize)
            {
                int tag = ConvertDateToIntTag(itemLog.Start, RecordStyle.Daily);
                if (!collective.ContainsKey(tag))
                    collective.Add(tag, new LogRecordOrganiser(itemLog.Start, true));
                collective[tag].AddWorkpieceLog(itemLog);
            }
        }

        public static ICollection<WorkPieceLog> FilterLogsInDesignatePeriodOfTime(IEnumerable<BatchLog> logsToFilter, DateTime markFrom = new DateTime(), DateTime markTo = new DateTime())
        {
            // A default bound means no limit: the lower bound becomes tick 0 and the upper one
            // long.MaxValue.
            long ticksFrom = markFrom.Equals(new DateTime()) ? 0L : markFrom.Ticks;
            long ticksTo = markTo.Equals(new DateTime()) ? long.MaxValue : markTo.Ticks;
            // The SortedSet drops logs that compare equal, meaning the same printable id and the
            // same start, even when they come from different batches.
            SortedSet<WorkPieceLog> logsFiltered = new SortedSet<WorkPieceLog>();
            foreach (BatchLog itemBatch in logsToFilter)
            {
                foreach (int ind in itemBatch.AllIndices)
                {
                    long ticksStart = itemBatch[ind].Start.Ticks;
                    // The product of signs is zero or negative exactly when the start lies between
                    // the bounds, inclusive: from 100 and to 200 with start 150 gives -1 times 1,
                    // kept, while start 250 gives -1 times -1, dropped.
                    if (Math.Sign(ticksFrom - ticksStart) * Math.Sign(ticksTo - ticksStart) <= 0)
                        logsFiltered.Add(itemBatch[ind]);
                }
            }
            return logsFiltered;
        }

        /// <summary>
        /// Statistics for one day or month: runs grouped by lot number, each group a SortedSet
        /// ordered by WorkPieceLog.CompareTo.
        /// </summary>
        public class LogRecordOrganiser
        {
            private Dictionary<string, SortedSet<WorkPieceLog>> lotAndlogs;

            public bool ToIgnoreWhetherWorkpieceValidOrNot { get; private set; }
            public int DateTag { get; private set; }
            public RecordStyle StyleOfOrganiser { get; private set; }

            public SortedSet<WorkPieceLog> this[string lot]
            {
                get
                {
                    // An unknown lot gives null, not an empty set.
                    if (!lotAndlogs.ContainsKey(lot))
                        return null;
                    return lotAndlogs[lot];
                }
            }


            public ICollection<string> Cases { get { return lotAndlogs.Keys; } }
            public int NumOfCases { get { return lotAndlogs.Count; } }
            public int NumOfProcesses { get { return lotAndlogs.Values.Select(s => s.Count).Sum(); } }
            /// <summary>
            /// Yield is lots over runs, so 3 lots across 4 runs gives 75; with no runs the division
            /// gives NaN.
            /// </summary>
            public double Yield { get { return Convert.ToDouble(NumOfCases) / Convert.ToDouble(NumOfProcesses) * 100; } }
            public TimeSpan WorkingDuration
            {
                get
                {
                    // Sums each run's End minus Start, which differs from the span between the
                    // first start and the last end.
                    long totalTicks = 0;
                    foreach (string itemLot in lotAndlogs.Keys)
                    {
                        foreach (WorkPieceLog itemLog in lotAndlogs[itemLot])
                            totalTicks += itemLog.End.Ticks - itemLog.Start.Ticks;
                    }
                    return new TimeSpan(totalTicks);
                }
            }

            /// <summary>
            /// Earliest start and latest end of the accepted runs; AddWorkpieceLog widens this
            /// range as runs arrive.
            /// </summary>
            public DateTime[] StartupAndShutdown { get; private set; }

            internal LogRecordOrganiser (BatchLog logBatch, bool toIgnoreValidity = false)
            {
                lotAndlogs = new Dictionary<string, SortedSet<WorkPieceLog>>();
                ToIgnoreWhetherWorkpieceValidOrNot = toIgnoreValidity;
                // DateTag comes from the batch's Start, which is still the doubled-year seed if no
                // workpiece in the batch had a start time.
                DateTag = ConvertDateToIntTag(logBatch.Start, RecordStyle.Daily);
                StartupAndShutdown = new DateTime [] { logBatch.Start, logBatch.End };
                AddBatchLog(logBatch);
            }

            public LogRecordOrganiser (DateTime dateRecord, bool toIgnoreValidity = false)
            {
                lotAndlogs = new Dictionary<string, SortedSet<WorkPieceLog>>();
                ToIgnoreWhetherWorkpieceValidOrNot = toIgnoreValidity;
                DateTag = ConvertDateToIntTag(dateRecord, RecordStyle.Daily);
                // The start is seeded with the same date in a doubled year and the end with
                // DateTime.MinValue, so the first accepted run sets both.
                StartupAndShutdown = new DateTime[] { new DateTime(dateRecord.Year * 2, dateRecord.Month, dateRecord.Day), new DateTime() };
            }

            private LogRecordOrganiser (int tagGiven, bool toIgnoreValidity = false, RecordStyle styleGiven = RecordStyle.Monthly)
            {
                lotAndlogs = new Dictionary<string, SortedSet<WorkPieceLog>>();
                DateTag = tagGiven;
                StyleOfOrganiser = styleGiven;
                // For a monthly tag such as 20240300, tag / 5000 is 4048, the doubled year, and
                // tag / 100 % 100 is 3, giving the same kind of far-future seed on the first of
                // that month. Validity is not ignored in this constructor.
                StartupAndShutdown = new DateTime[] { new DateTime (tagGiven / 5000, tagGiven / 100 % 100, 1), new DateTime () };
            }

            public bool AddBatchLog (BatchLog logBatch)
            {
                bool hasLog = false;

                foreach (int i in logBatch.AllIndices)
                {
                    bool wasGoingWell = AddWorkpieceLog(logBatch[i]);
                    if (wasGoingWell)
                        hasLog = true;
                }

                // True when at least one run of the batch was accepted.
                return hasLog;
            }

            public bool AddWorkpieceLog(WorkPieceLog logWorkpiece)
            {
                // Rejects runs that fail IsValidWorkpieceRecord unless validity is ignored, and
                // runs whose start falls outside this organiser's day or month as tagged with
                // StyleOfOrganiser.
                if (!ToIgnoreWhetherWorkpieceValidOrNot && !IsValidWorkpieceRecord(logWorkpiece))
                    return false;
                int tag = ConvertDateToIntTag(logWorkpiece.Start, StyleOfOrganiser);
                if (tag != DateTag)
                    return false;

                if (!lotAndlogs.ContainsKey(logWorkpiece.LotNumber))
                    lotAndlogs.Add(logWorkpiece.LotNumber, new SortedSet<WorkPieceLog>());
                // An equal entry, meaning the same printable id and the same start, counts as a
                // duplicate and returns false.
                if (lotAndlogs[logWorkpiece.LotNumber].Contains(logWorkpiece))
                    return false;

                lotAndlogs[logWorkpiece.LotNumber].Add(logWorkpiece);
                if (logWorkpiece.Start < StartupAndShutdown.First())
                    StartupAndShutdown[0] = logWorkpiece.Start;
                if (logWorkpiece.End > StartupAndShutdown.Last())
                    StartupAndShutdown[1] = logWorkpiece.End;
                return true;
            }

            public static Dictionary<int, LogRecordOrganiser> PutRecordsIntoMonthlyReports(Dictionary<int, LogRecordOrganiser> collective)
            {
                // Builds new monthly organisers from daily ones and leaves the input dictionary
                // unchanged. The monthly organisers validate every run, so invalid runs accepted
                // at the daily stage are dropped here.
                Dictionary<int, LogRecordOrganiser> monthlyReport = new Dictionary<int, LogRecordOrganiser>();
                foreach (LogRecordOrganiser log in collective.Values)
                {
                    // The key is the month of each day's earliest start; a day with no runs still
                    // holds its doubled-year seed, so it gets a key in that far-future year.
                    int key = ConvertDateToIntTag(log.StartupAndShutdown[0], RecordStyle.Monthly);
                    if (!monthlyReport.ContainsKey(key))
                        monthlyReport[key] = new LogRecordOrganiser(key, false, RecordStyle.Monthly);
                    foreach (SortedSet<WorkPieceLog> itemLog in log.lotAndlogs.Values)
                    {
                        foreach (WorkPieceLog updatedLog in itemLog)
                            monthlyReport[key].AddWorkpieceLog(updatedLog);
                    }
                }

                return monthlyReport;
            }

            public override string ToString()
            {
                // Lists the summary lines and then, for each lot, the start time of every run in
                // sort order.
                string strPassed = string.Format("{0}{1}", DateTag, Environment.NewLine);
                strPassed += string.Format("No. of cases/ processes: {0,5}/ {1,5} = Yield {2:0.00}%", NumOfCases, NumOfProcesses, Yield) + Environment.NewLine;
                strPassed += string.Format("Total on time {0:0.0} minute(s) in {1:0.0} minute(s) from startup {2} to shutdown {3}", WorkingDuration.TotalMinutes, new TimeSpan(StartupAndShutdown[1].Ticks - StartupAndShutdown[0].Ticks).TotalMinutes, StartupAndShutdown[0].ToShortTimeString(), StartupAndShutdown[1].ToShortTimeString());
                strPassed += Environment.NewLine;

                foreach (string lotNum in lotAndlogs.Keys)
                {
                    strPassed += lotNum + Environment.NewLine;
                    foreach (WorkPieceLog workpieceLog in lotAndlogs[lotNum])
                        strPassed += String.Format("   -   {0}{1}", workpieceLog.Start, Environment.NewLine);
                    strPassed += Environment.NewLine;
                }

                return strPassed;
            }

            public string ToFileString()
            {
                // Monthly tags are divided by 100, so 20240300 becomes 202403. The last column is
                // average minutes per run and is NaN for an organiser with no runs.
                return string.Format("{0}, {1}, {2}, {3:0.00}, {4:0.00}, {5:0.00}", StyleOfOrganiser == RecordStyle.Daily ? DateTag : DateTag / 100, NumOfCases, NumOfProcesses, Yield, WorkingDuration.TotalMinutes, WorkingDuration.TotalMinutes / NumOfProcesses) + Environment.NewLine;
            }

            public static string ToFileString_DataTag()
            {
                // Column header matching the six fields written by ToFileString.
                return "Tag, No. of Cases, No. of Processes, Yield, Working Duration (min.), Average Cutting Time (min.)" + Environment.NewLine;
            }
        }
        #endregion - log and ERP -
    }
}
