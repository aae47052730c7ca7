/*
 * Holds the state of one changer command in settable properties: the command value, its text form,
 * error text, a slot number, and the succeeded, failed, confirmInsert and confirmEject flags, with
 * no logic tying them together.
 */
using Vellenor;

namespace TotalImport
{
    class CommandInfo
    {
        private SonyChanger.command _command;
        private string _commandString;
        private string _error;
        private int _slotNum;
        private bool _succeeded;
        private bool _failed;
        private bool _confirmInsert;
        private bool _confirmEject;

        /// <summary>
        /// Both strings start empty rather than null, so they can be concatenated or compared at
        /// once. The four flags start false and slotNum starts at 0 until a caller assigns them.
        /// </summary>
        public CommandInfo()
        {
            _commandString = "";
            _error = "";
        }

        public SonyChanger.command command
        {
            get { return _command; }
            set { _command = value; }
        }
        public string commandString
        {
            get { return _commandString; }
            set { _commandString = value; }
        }
        public string error
        {
            get { return _error; }
            set { _error = value; }
        }
        public int slotNum
        {
            get { return _slotNum; }
            set { _slotNum = value; }
        }
        public bool succeeded
        {
            get { return _succeeded; }
            set { _succeeded = value; }
        }
        public bool failed
        {
            get { return _failed; }
            set { _failed = value; }
        }
        public bool confirmInsert
        {
            get { return _confirmInsert; }
            set { _confirmInsert = value; }
        }
        public bool confirmEject
        {
            get { return _confirmEject; }
            set { _confirmEject = value; }
        }
    }
}
