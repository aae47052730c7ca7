/*
 * Scans a disc's video_ts folder and records, for each title number, which VOB parts are present,
 * so later steps know which files to join. AnalyzeDVD rebuilds the Title array from the file names
 * and raises AnalyzeError on an exception. numTitles and ListOfTitlesByDesc then read the exists
 * flags, and Title.FileName and numParts let Ingest.ConcatVobs rebuild each part's path.
 */
using System.Collections.Generic;
using System.IO;
using Vellenor.Util;
using System;
using System.Text.RegularExpressions;




namespace TotalImport
{
    public class DVD
    {
        /// <summary>
        /// Both limits size arrays one larger than themselves, so a title or part number is its own
        /// index: titles get 100 entries and vobExists gets 10.
        /// </summary>
        public static int maxNumTitles = 99;
        public static int maxNumTitleParts = 9;
        public delegate void AnalyzeErrorEvent(object sender, ErrorEventArgs args);
        public event AnalyzeErrorEvent AnalyzeError;


        int _DVDIDNumber;
        bool _selected;
        Title[] _titles;
        string _sourcePath;
        string _outputPrefix;
        int _slotNum;

        public int DVDIDNumber { get { return _DVDIDNumber; } set { _DVDIDNumber = value; } }
        public bool selected { get { return _selected; } set { _selected = value; } }
        public Title[] titles { get { return _titles; } set { _titles = value; } }
        /// <summary>
        /// Counts only titles whose files were found. _titles is null until AnalyzeDVD runs, so
        /// this must not be read before then.
        /// </summary>
        public int numTitles 
        { 
            get 
            { 
                int numtitles = 0;
                foreach (Title title in _titles)
                {
                    if (title.exists)
                        numtitles++;
                }
                return numtitles;
            } 
        }
        /// <summary>
        /// The setter turns forward slashes into backslashes and adds a trailing backslash, so
        /// "D:/disc" becomes "D:\disc\" and "video_ts\" can be appended directly.
        /// </summary>
        public string sourcePath { get { return _sourcePath; } set { _sourcePath = value; _sourcePath = _sourcePath.Replace("/", "\\"); if (!_sourcePath.EndsWith("\\")) _sourcePath += "\\"; } }
        public string outputPrefix { get { return _outputPrefix; } set { _outputPrefix = value; } }
        public int slotNum { get { return _slotNum; } set { _slotNum = value; } }
        
        public DVD()
        {
            _sourcePath = "";
            _outputPrefix = "";
        }
        

        public void AnalyzeDVD()
        {
            Debugging.Level2("Analyze DVD for title and VOB info");

            if (_sourcePath == null)
                return;

            // The array is rebuilt on every call, so any selection or location data set on earlier
            // titles is lost.
            _titles = new Title[maxNumTitles+1];
            for (int i = 0; i < maxNumTitles+1; i++)
            {
                _titles[i] = new Title();
            }

            try
            {
                DirectoryInfo dir = new DirectoryInfo(_sourcePath + "video_ts\\");
                // A missing folder is not reported; the method returns with every title marked as
                // not existing.
                if (!dir.Exists)
                    return;

                // VOB files are named like this vts_xy_z.vob
                // xy is the title number (options DVD files can have 99 titles)
                // z is the part if the VOB file is > 1GB in size (options up to 9 parts)
                foreach (System.IO.FileInfo f in dir.GetFiles())
                {
                    Debugging.Level2(f.Name);
                    // Matching is done on the lower-cased name, so "VTS_03_2.VOB" gives title 3
                    // and part 2 and sets _titles[3].vobExists[2]. Names that don't match are
                    // skipped.
                    MatchCollection vobs = Regex.Matches(f.Name.ToLower(), "^vts_(\\d+)_(\\d+).vob");
                    if (vobs.Count == 1)
                    {
                        int title = int.Parse(vobs[0].Groups[1].ToString());
                        int part = int.Parse(vobs[0].Groups[2].ToString()); 
                        if (part != 0)  // don't use the vts_01_0.vob file as it is the VOB menu file
                        {
                            Debugging.Level2("VOB: "+vobs[0].Groups[1].ToString() +", part "+vobs[0].Groups[2].ToString());
                            // A title number above 99 or a part above 9 falls outside the arrays.
                            // The resulting exception is caught below, which ends the scan of the
                            // remaining files.
                            _titles[title].number = title;
                            _titles[title].exists = true;
                            _titles[title].vobExists[part] = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors reach callers only through AnalyzeError, not as exceptions. Titles
                // recorded before the failure stay set.
                Debugging.Level1("Exception while analyzing DVD: " + ex.Message);
                FireAnalyzeErrorEvent(ex.Message);
            }
        }

        /// <summary>
        /// Returns descriptions in title-number order, for existing titles only, and an empty list
        /// before AnalyzeDVD has run.
        /// </summary>
        public List<string> ListOfTitlesByDesc()
        {
            List<string> list = new List<string>();
            if (_titles == null)
                return list;
            foreach (Title title in _titles)
            {
                if (title.exists)
                    list.Add(title.description);
            }
            return list;
        }

        private void FireAnalyzeErrorEvent(string errorMsg)
        {
            if (AnalyzeError != null)
                AnalyzeError(this, new ErrorEventArgs(errorMsg));
        }
    }

    /// <summary>
    /// One title's found parts, plus the per-title state a job sets: selection, the ingested and
    /// encoded paths, and a finished flag.
    /// </summary>
    public class Title
    {
        int _number = 0;
        string _description = null;
        string _ingestedLocation = "";
        string _encodedLocation = "";
        bool _selected = false;
        bool _finished = false;
        bool _exists = false;
        bool[] _vobExists = new bool[DVD.maxNumTitleParts + 1];

        public int number { get { return _number; } set { _number = value; } }
        /// <summary>
        /// With no description set, the text is "Title" plus the number with no space; title 3
        /// gives "Title3".
        /// </summary>
        public string description { get { if (_description == null) return "Title" + _number; else return _description; } set { _description = value; } }
        public string ingestedLocation { get { return _ingestedLocation; } set { _ingestedLocation = value; } }
        public string encodedLocation { get { return _encodedLocation; } set { _encodedLocation = value; } }
        public bool selected { get { return _selected; } set { _selected = value; } }
        public bool finished { get { return _finished; } set { _finished = value; } }
        public bool[] vobExists { get { return _vobExists; } set { _vobExists = value; } }

        public Title()
        {
            _ingestedLocation = "";
            _encodedLocation = "";
        }

        public bool exists { get { return _exists; } set { _exists = value; } }
        /// <summary>
        /// Ingest.ConcatVobs reads parts 1 through this count in order, so it uses the count as the
        /// highest part number.
        /// </summary>
        public int numParts { get { int n = 0; foreach (bool part in vobExists) { if (part) n++; } return n; } }
        /// <summary>
        /// Pads the title to two digits but not the part: title 3, part 2 gives "vts_03_2.vob".
        /// </summary>
        public string FileName(int vobPart) { return "vts_" + number.ToString("00") + "_" + vobPart + ".vob"; }
    }
}
