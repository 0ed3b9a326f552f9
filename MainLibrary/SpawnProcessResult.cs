using System.Diagnostics;
using System.IO;

using System;

namespace MainLibrary
{
    [Serializable()]
    public class SpawnProcessResult
    {
        public string info="";
        public int pid=-1;
        public Process proc;
        public string name="";
        public StreamWriter inputStream;
        public StreamReader outputStream;
        public SpawnProcessResult()
        {
        }
    }
}
