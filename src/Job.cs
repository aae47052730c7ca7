/*
 * Holds the settings and progress of one import job and works out which disc and title it is on.
 * The job type picks the source: a single DVD object, or one disc from a bindable list chosen by
 * currentDVDIndex. A File job has no disc, so the disc and title lookups give null and the title
 * and cleanup methods do nothing. ProcessNextTitle moves currentTitleIndex to the next selected,
 * unfinished title, and the per-title delete methods then act on that title's ingested and encoded
 * file paths. Destination, codec, bitrate and temp-storage settings are plain properties,
 * summarised in the tooltip text.
 */
namespace TotalImport
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Vellenor.Util;
    using System.ComponentModel;

    public class Job
    {
        /// <summary>
        /// The type decides which source backs currentDVD and currentTitle: DVD uses the single
        /// disc, DVDChanger the list entry at currentDVDIndex, and File has no disc, so both
        /// lookups return null.
        /// </summary>
        public enum JobType { DVD, File, DVDChanger }
        public enum JobStatus { queued, ingesting, transcoding, transfering, finished, cancelled, error };
        /// <summary>
        /// Chooses between destSingle and destMulti; only a single destination has its folder shown
        /// in the tooltip.
        /// </summary>
        public enum DestType { single, multiple }

        private JobType _jobType;
        private int _jobNum;
        private string _jobDescription = "";
        private bool _overwriteOutputFiles;
        private bool _useAsFileName;
        private JobStatus _jobStatus;
        private bool _jobCompleted;
        private int _errorCount;
        private string _errorMsg = "";

        
        //source vars
        //==========================================================================================
        private int _currentDVDIndex;
        /// <summary>
        /// Index into the current disc's titles array, set by ProcessNextTitle; it starts at 0,
        /// which the title scans never select, so currentTitle points at slot 0 until
        /// ProcessNextTitle or the setter changes it.
        /// </summary>
        private int _currentTitleIndex;


        //single DVD source
        private DVD _sourceDVDsingle;


        //multiple DVD source
        private BindingList<DVD> _sourceDVDmulti;


        //single file source
        private string _sourceSingleFileName = "";
        private string _sourceSingleFilePath = "";


        //source DVD Changer
        private string _sourceDVDChangerDrivePath = "";

        
        
        //destination vars
        //==========================================================================================
        private DestType _destType;


        //single file destination
        private Destination _destSingle;


        //multiple file destination
        private List<Destination> _destMulti;
        
        
        private string _destFilenamePrefix = "Output";
        
        
        /// <summary>
        /// When set, the tooltip omits the video bitrate and reports only the audio rate.
        /// </summary>
        bool _streamCopyVideo;
        private string _destVideoCodec = "";
        private int _destVideoBitrate;
        private string _destAudioCodec = "";
        private int _destAudioBitrate;



        //temp storage location
        private string _tempStoragePath = "";
        private string _tempStorageFileName = "lgxtemp";


        /// <summary>
        /// Creates every source and destination container up front, so the read-only accessors
        /// never return null, and sets default codecs; the bitrates stay 0, so the bitrate strings
        /// read "0k" until they are set.
        /// </summary>
        public Job()
        {
            _sourceDVDsingle = new DVD();
            _sourceDVDmulti = new BindingList<DVD>();
            _destSingle = new Destination();
            _destMulti = new List<Destination>();

            _destVideoCodec ="dvd";
            _destAudioCodec = "mp2";
        }

        

        /// <summary>
        /// Finds the lowest-numbered title of the current disc that is selected and not yet
        /// finished, stores its index in currentTitleIndex and returns true; it returns false when
        /// none is left or the job is a File job. For example, with titles 2 and 5 selected and
        /// title 2 finished, it picks 5. Nothing here marks a title finished, so a second call
        /// without that returns the same index.
        /// </summary>
        public bool ProcessNextTitle()
        {
            switch (_jobType)
            {
                case JobType.DVD:
                    // The scan starts at 1 and stops before maxNumTitles, so slot 0 of the titles
                    // array is never chosen.
                    for (int i = 1; i < DVD.maxNumTitles; i++)
                    {
                        if (currentDVD.titles[i].selected && !currentDVD.titles[i].finished)
                        {
                            currentTitleIndex = i;
                            return true;
                        }
                    }
                    return false;
                // The changer scans the titles of its current disc the same way.
                case JobType.DVDChanger:
                    // For changer jobs currentDVD indexes the disc list, so an out-of-range
                    // currentDVDIndex throws here.
                    for (int i = 1; i < DVD.maxNumTitles; i++)
                    {
                        if (currentDVD.titles[i].selected && !currentDVD.titles[i].finished)
                        {
                            currentTitleIndex = i;
                            return true;
                        }
                    }
                    return false;

                case JobType.File:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Removes the current disc's ingested files first and then the current title's partial
        /// output; each delete catches its own per-file failures, and anything that still escapes
        /// is logged here and not rethrown.
        /// </summary>
        public void CleanupJunkFiles()
        {
            try
            {
                Debugging.Level1("Cleaning up temporary/partial file(s)");

                DeleteAllIngestedFiles();
                DeletePartiallyEncodedDestinationFile();
            }
            catch (System.Exception e)
            {
                Debugging.Level1("Error cleaning up temporary/partial files");
            }
        }


        

        public void DeletePartiallyEncodedDestinationFile()
        {
            // Deletes only the encoded output of the title currentTitleIndex points at; an empty
            // location is skipped, and any delete failure is ignored.
            switch (_jobType)
            {
                case JobType.DVD:
                    try
                    {
                        if (currentTitle.encodedLocation != "") 
                            System.IO.File.Delete(currentTitle.encodedLocation);
                    }
                    catch (System.Exception e) { }
                    break;

                case JobType.DVDChanger:
                    try
                    {
                        if (currentTitle.encodedLocation != "") 
                            System.IO.File.Delete(currentTitle.encodedLocation);
                    }
                    catch (System.Exception e) { }
                    break;

                case JobType.File:
                    break;
            }
        }


        //deletes source files from vobs location after a title finishes encoding
        public void DeleteCurrentIngestedSourceFile()
        {
            // Works on currentTitle alone, so other titles keep their ingested files until
            // DeleteAllIngestedFiles runs; File jobs do nothing.
            switch (_jobType)
            {
                case JobType.DVD:
                    try
                    {
                        if (currentTitle.ingestedLocation != "") 
                            System.IO.File.Delete(currentTitle.ingestedLocation);
                    }
                    catch (System.Exception e) { }
                    break;

                case JobType.DVDChanger:
                    try
                    {
                        if (currentTitle.ingestedLocation != "") 
                            System.IO.File.Delete(currentTitle.ingestedLocation);
                    }
                    catch (System.Exception e) { }
                    break;

                case JobType.File:
                    break;
            }
        }


        /// <summary>
        /// Walks the same title range as ProcessNextTitle, 1 to maxNumTitles minus 1, whether or
        /// not a title was selected, with each delete in its own try so one failure does not stop
        /// the rest.
        /// </summary>
        public void DeleteAllIngestedFiles()
        {
            switch (_jobType)
            {
                case JobType.DVD:
                    for (int i = 1; i < DVD.maxNumTitles; i++)
                    {
                        try
                        {
                            if (currentDVD.titles[i].ingestedLocation != "") 
                                System.IO.File.Delete(currentDVD.titles[i].ingestedLocation);
                        }
                        catch (System.Exception e)
                        {
                            // Only DVD jobs log a failed delete with its title number; the changer
                            // branch below drops the error.
                            Debugging.Level1("Title #" + i + ": " + e.Message);
                        }
                        
                    }
                    break;

                case JobType.DVDChanger:
                    for (int i = 1; i < DVD.maxNumTitles; i++)
                    {
                        try
                        {
                            if (currentDVD.titles[i].ingestedLocation != "") 
                                System.IO.File.Delete(currentDVD.titles[i].ingestedLocation);
                        }
                        catch (System.Exception e) { }
                    }
                    break;

                case JobType.File:
                    break;
            }
        }




        //============================================================================================
        #region getters and setters
        public JobType jobType
        {
            get { return _jobType; }
            set {_jobType = value;}
        }

        public int jobNum
        {
            get {return _jobNum;}
            set {_jobNum = value; }
        }

        public string jobDescription
        {
            get { return _jobDescription; }
            set { _jobDescription = value; }
        }

        public JobStatus jobStatus
        {
            get { return _jobStatus; }
            set { _jobStatus = value; }
        }

        public bool jobCompleted
        {
            get { return _jobCompleted; }
            set { _jobCompleted = value; }
        }

        public int errorCount
        {
            get { return _errorCount; }
            set { _errorCount = value; }
        }

        public string errorMsg
        {
            get { return _errorMsg; }
            set { _errorMsg = value; }
        }



        //============================================================================================
        //source vars
        public int currentDVDIndex
        {
            // No range check is made; for changer jobs a value outside sourceDVDmulti makes
            // currentDVD and currentTitle throw when read.
            get { return _currentDVDIndex; }
            set { _currentDVDIndex = value; }
        }

        //gets current DVD
        public DVD currentDVD
        {
            // Changer jobs return the disc of sourceDVDmulti at currentDVDIndex.
            get
            {
                // File jobs, and any value outside the enum, give null, so callers must check the
                // job type before using the disc.
                switch (_jobType)
                {
                    case JobType.DVD:
                        return _sourceDVDsingle;
                    case JobType.File:
                        return null;
                    case JobType.DVDChanger:
                        return _sourceDVDmulti[_currentDVDIndex];
                    default:
                        return null;

                }
            }
            
        }

        public int currentTitleIndex
        {
            get { return _currentTitleIndex; }
            set{ _currentTitleIndex = value; }
        }
        
        
        //get a bookmark to the currrent selected Title data object
        public Title currentTitle
        {
            
            get
            {
                // Resolves like currentDVD and then indexes its titles: a changer job with
                // currentDVDIndex 2 and currentTitleIndex 3 reads sourceDVDmulti[2].titles[3];
                // File jobs give null.
                switch (_jobType)
                {
                    case JobType.DVD:
                        return _sourceDVDsingle.titles[_currentTitleIndex];
                    case JobType.File:
                        return null;
                    case JobType.DVDChanger:
                        return _sourceDVDmulti[_currentDVDIndex].titles[_currentTitleIndex];
                    default: return null;
                }
            }
        }


        //temp storage location
        public string tempStoragePath
        {
            get { return _tempStoragePath; }
            set 
            { 
                _tempStoragePath = value;
                // Normalised like Destination.path: "D:/temp" is stored as "D:\temp\", and a null
                // value throws here.
                _tempStoragePath = _tempStoragePath.Replace("/", "\\");

                if(!_tempStoragePath.EndsWith("\\"))
                    _tempStoragePath+="\\";
            }
        }

        public string tempStorageFileName
        {
            get { return _tempStorageFileName; }
            set { _tempStorageFileName = value; }
        }
        
        public bool overwriteOutputFiles
        {
            get { return _overwriteOutputFiles; }
            set { _overwriteOutputFiles = value; }
        }

        public bool useAsFileName
        {
            get { return _useAsFileName; }
            set { _useAsFileName = value; }
        }

        /// <summary>
        /// No setter: the disc created in the constructor is the one the job keeps, and callers
        /// change it in place.
        /// </summary>
        public DVD sourceDVDsingle
        {
            get { return _sourceDVDsingle; }
        }

        /// <summary>
        /// Also read-only; changer discs are added to or removed from this list in place, and a
        /// BindingList reports those changes to any bound control.
        /// </summary>
        public BindingList<DVD> sourceDVDmulti
        {
            get { return _sourceDVDmulti; }
        }

        
        //source single file
        public string sourceSingleFileName
        {
            get { return _sourceSingleFileName; }
            set { _sourceSingleFileName = value; }
        }

        public string sourceSingleFilePath
        {
            get { return _sourceSingleFilePath; }
            set
            {
                _sourceSingleFilePath = value;
                // Same normalisation, so any set value ends in a backslash.
                _sourceSingleFilePath = _sourceSingleFilePath.Replace("/", "\\");

                if (!_sourceSingleFilePath.EndsWith("\\")) 
                    _sourceSingleFilePath += "\\";
            }
        }

        //source DVD Changer
        public string sourceDVDChangerDrivePath
        {
            get { return _sourceDVDChangerDrivePath; }
            set
            {
                _sourceDVDChangerDrivePath = value;
                // Normalised the same way as the other path setters.
                _sourceDVDChangerDrivePath = _sourceDVDChangerDrivePath.Replace("/", "\\");

                if (!_sourceDVDChangerDrivePath.EndsWith("\\"))
                    _sourceDVDChangerDrivePath += "\\";
            }
        }

        
        //============================================================================================
        //destination vars
        public DestType destType
        {
            get { return _destType; }
            set { _destType = value; }
        }

        /// <summary>
        /// The destination objects are fixed at construction and edited in place; destType chooses
        /// which one is meant.
        /// </summary>
        public Destination destSingle
        {
            get { return _destSingle; }
        }

        public List<Destination> destMulti
        {
            get { return _destMulti; }
        }

        
        
        public string destFilenamePrefix
        {
            get { return _destFilenamePrefix; }
            set { _destFilenamePrefix = value; }
        }


        //streamCopy? setting
        public bool streamCopyVideo
        {
            
            get { return _streamCopyVideo; }
            set { _streamCopyVideo = value; }
        }
        
        public string destVideoCodec
        {
            get { return _destVideoCodec; }
            set { _destVideoCodec = value; }
        }

        public int destVideoBitrate
        {
            get { return _destVideoBitrate; }
            set
            {
                _destVideoBitrate = value;
            }
        }
        /// <summary>
        /// Appends "k" to the stored number, so a bitrate of 4000 reads "4000k".
        /// </summary>
        public string destVideoBitrateString
        {
            get
            {
                return _destVideoBitrate + "k";
            }
        }


        public string destAudioCodec
        {
            get { return _destAudioCodec; }
            set { _destAudioCodec = value; }
        }

        public int destAudioBitrate
        {
            get { return _destAudioBitrate; }
            set
            {
                    _destAudioBitrate = value;
            }
        }
        /// <summary>
        /// Same form for audio: 192 reads "192k".
        /// </summary>
        public string destAudioBitrateString
        {
            get
            {
                return _destAudioBitrate + "k";
            }
        }
        #endregion



        //============================================================================================
        //tooltip description
        #region toolTip description
        public string toolTipDescription
        {
            // Builds a multi-line summary inside one try; if a part throws, the text built so far
            // is returned, and if the first part fails the result is empty.
            get
            {
                string theDescription = "";

                try
                {
                    theDescription =
                        "Job #" + jobNum + System.Environment.NewLine +
                        "Status: " + jobStatus + System.Environment.NewLine +
                        "Job type: " + jobType.ToString() + System.Environment.NewLine;

                    // Changer jobs print the same ID and source folder fields, read from
                    // sourceDVDsingle rather than from currentDVD.
                    if (jobType == JobType.DVD || jobType == JobType.DVDChanger)
                        theDescription +=
                            "DVD ID#: " + sourceDVDsingle.DVDIDNumber + System.Environment.NewLine +
                            "DVD Source Dir: " + sourceDVDsingle.sourcePath + System.Environment.NewLine;

                    theDescription +=
                        "Temp Dir: " + _tempStoragePath + System.Environment.NewLine;

                    // With multiple destinations no output folder line is added.
                    if (destType == DestType.single)
                        theDescription +=
                            "Output Dir: " + destSingle.path + System.Environment.NewLine;

                    theDescription +=
                        "Default Output Prefix: " + destFilenamePrefix + System.Environment.NewLine;

                    // Both branches label the video codec " (MPEG-2)" whatever destVideoCodec
                    // holds; only the non-stream-copy branch adds the video bitrate.
                    if (_streamCopyVideo)
                        theDescription +=
                            "Output Video CODEC: " + destVideoCodec + " (MPEG-2)" + System.Environment.NewLine +
                            "Output Audio CODEC: " + destAudioCodec + " at " + destAudioBitrateString + System.Environment.NewLine;
                    else
                        theDescription +=
                            "Output Video CODEC: " + destVideoCodec + " (MPEG-2) at " + destVideoBitrateString + System.Environment.NewLine +
                            "Output Audio CODEC: " + destAudioCodec + " at " + destAudioBitrateString + System.Environment.NewLine;

                    theDescription +="Description: " + jobDescription + System.Environment.NewLine;
                       
                }
                catch (System.Exception e){}

                return theDescription;
            }
            
        }
        #endregion

    }
}
