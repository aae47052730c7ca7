/*
 * Holds one output target's settings: a destination kind, file name, folder path, address, user
 * and password, all plain properties except the path, which is normalised when set.
 */
using System;

namespace TotalImport
{
    public class Destination
    {
        public enum DestType { local, ftp, nexus}

        private DestType _destType;
        private string _filename;
        private string _path;
        private string _ip;
        private string _user;
        private string _pass;

        public DestType destType
        {
            get { return _destType; }
            set { _destType = value; }
        }

        public string filename
        {
            get { return _filename; }
            set{ _filename = value;}
          
        }

        public string path
        {
            get{ return _path; }
            set{
                _path = value;
                // Forward slashes become backslashes and a trailing backslash is added, so
                // "C:/out" is stored as "C:\out\"; a null value throws here.
                _path = _path.Replace("/","\\");

                if(!_path.EndsWith("\\"))
                    _path+="\\";
            }
        }

        public string ip
        {
            get { return _ip; }
            set { _ip = value; }
        }
        
        public string user
        {
            get { return _user; }
            set { _user = value; }
        }

        public string pass
        {
            get { return _pass; }
            set { _pass = value; }
        }
    }
}
