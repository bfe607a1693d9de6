using System.ServiceProcess;
using Microsoft.Win32;

namespace SpeedDoctor
{
    internal class SvcEntry
    {
        public string Name;            // service short name
        public string Title;           // friendly name
        public string Desc;            // what it does
        public string Advice;
        public string Status;          // Running / Stopped
        public string Group;
        public int Start;              // SERVICE_START_TYPE: 2 auto, 3 manual, 4 disabled
        public bool Delayed;           // automatic (delayed start)
        /// <summary>
        /// Marked with " *" in the Starts column on the services page.
        /// </summary>
        public bool HasBackup;         // we have changed it before, so it can be restored
    }
}
