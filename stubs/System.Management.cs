// Stand-in for WMI, which only Windows has: ManagementObjectSearcher.Get answers from this
// machine's video devices under /sys/class/video4linux, whatever the query names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message, Exception inner) : base(message, inner) {}
    }
    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string,object> values;
        internal ManagementObject(Dictionary<string,object> values) { this.values=values; }
        /// <summary>
        /// A name that was never set throws KeyNotFoundException in this stub, unlike
        /// System.Management, where asking for an unknown property throws ManagementException.
        /// </summary>
        public object this[string name] { get { return values[name]; } }
        public void Dispose() {}
    }
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items=items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() {}
    }
    public class ManagementObjectSearcher : IDisposable
    {
        const string Devices="/sys/class/video4linux";
        public ManagementObjectSearcher(string query) {}
        public ManagementObjectCollection Get()
        {
            List<ManagementObject> found=new List<ManagementObject>();
            if(!Directory.Exists(Devices)) return new ManagementObjectCollection(found);
            try {
                foreach(string device in Directory.GetFileSystemEntries(Devices)) {
                    Dictionary<string,object> values=new Dictionary<string,object>();
                    values["Name"]=File.ReadAllText(Path.Combine(device, "name")).Trim();
                    values["Service"]=null;
                    foreach(string line in File.ReadAllLines(Path.Combine(device, "device/uevent"))) if(line.StartsWith("DRIVER=")) values["Service"]=line.Substring(7);
                    values["Status"]="OK";
                    found.Add(new ManagementObject(values));
                }
            }
            catch(IOException error) { throw new ManagementException(error.Message, error); }
            catch(UnauthorizedAccessException error) { throw new ManagementException(error.Message, error); }
            return new ManagementObjectCollection(found);
        }
        public void Dispose() {}
    }
}
