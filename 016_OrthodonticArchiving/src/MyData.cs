/*
 * Holds the application-wide settings in one shared instance, reached through GetInstance because
 * the constructor is private. It keeps the output folder, the chosen culture, the two original
 * model paths and a dialog reference.
 */
using System;
using System.Globalization;
using System.IO;
using NLog;

namespace Orthodontic_Archiving
{
    class MyData
    {
        public static Logger Log = LogManager.GetCurrentClassLogger();

        private static MyData data = new MyData();
        /// <summary>
        /// Defaults to a fixed subfolder of the user's Personal folder.
        /// </summary>
        private string outputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Lumen Dental Works", "OrthodonticArchiving", "Output");
        /// <summary>
        /// Starts as the thread's culture; CleanNoiseWindow.SetLanguage overwrites it.
        /// </summary>
        private CultureInfo currentCultureInfo = CultureInfo.CurrentCulture;

        public string OutputPath
        {
            get
            {
                // Reading OutputPath creates the folder if it is missing, so callers can write to
                // the returned path straight away.
                if (!Directory.Exists(this.outputPath))
                {
                    Directory.CreateDirectory(this.outputPath);
                }
                return this.outputPath;
            }
            set
            {
                this.outputPath = value;
            }
        }

        public string OriginalUpModelLocation = string.Empty;
        public string OriginalDownModelLocation = string.Empty;

        public CultureInfo CurrentCultureInfo
        {
            get { return this.currentCultureInfo; }
            set { this.currentCultureInfo = value; }
        }
        public OADialog Window { get; set; }



        private MyData()
        {

        }

        public static MyData GetInstance()
        {
            return data;
        }


    }
}
