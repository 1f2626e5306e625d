
namespace CylaLia.WebAPI.Managers
{
    public class DistNumberAbs
    {
        public string DistNumber;
        public int AbsEntry;

        public DistNumberAbs()
        {
            this.AbsEntry = -1;
            this.DistNumber = "";
        }
    }

    public class EmptySerialManager
    {
        public static readonly string EmptySerialName = "AbsEntry: ";

        private static EmptySerialManager _emptySerialManager;

        public static EmptySerialManager Manager
        {
            get
            {
                if (_emptySerialManager == null)
                    _emptySerialManager = new EmptySerialManager();
                return _emptySerialManager;
            }
        }

        public DistNumberAbs GetDistNuberAbsEntryAndSerial(string serial)
        {
            DistNumberAbs absNum = new DistNumberAbs();
            if (IsSerialEmpty(serial))
            {
                string strAbsEntry = serial.Substring(EmptySerialName.Length);
                int.TryParse(strAbsEntry, out int AbsEntryInt);
                absNum.AbsEntry = AbsEntryInt;
                absNum.DistNumber = string.Empty;
            }

            return absNum;
        }

        public bool IsSerialEmpty(string serial)
        {
            return serial.StartsWith(EmptySerialManager.EmptySerialName);
        }
    }
}
