/*
 * Finds an Oracle.DataAccess.dll in the Windows global assembly cache folders and reports the file
 * version of an 11g-range build. The class also exposes an Assembly handle and an OracleType
 * string, which OracleDatabase copies into its ConnectionInfo after construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Melradex.Shared.DataConnection.DynamicDllBinding
{
    public class OracleLateBinding
    {
        public enum OracleVersion
        {
            O10,
            O11
        }

        private readonly Assembly _assembly;

        public Assembly Assembly
        {
            get { return _assembly; }
        }

        public string OracleType { get; set; }

        public OracleLateBinding(ConnectionInfo info)
        {
        }

        /// <summary>
        /// Searches both cache folders recursively and keeps files whose FileMinorPart is 110 to
        /// 119, so 112 passes and 121 does not. It sorts them by the FileVersion string and returns
        /// the first, or an empty string when none match. A missing folder makes Directory.GetFiles
        /// throw, and nothing here catches it.
        /// </summary>
        public string GetAssemblyName(OracleVersion oracleVersion)
        {
            string windowsPath = Environment.GetEnvironmentVariable("SystemRoot");
            
            string gac32Path = windowsPath + @"\Microsoft.NET\assembly\GAC_32\";
            string gac64Path = windowsPath + @"\assembly\";

            var fileList = new List<string>();
            fileList.AddRange(Directory.GetFiles(gac32Path, "Oracle.DataAccess.dll", SearchOption.AllDirectories));
            fileList.AddRange(Directory.GetFiles(gac64Path, "Oracle.DataAccess.dll", SearchOption.AllDirectories));


            List<FileVersionInfo> list = null;

            //Oracle 11g
            list = (from x in fileList
                    let version = FileVersionInfo.GetVersionInfo(x)
                    where version.FileMinorPart >= 110 && version.FileMinorPart < 120
                    select version).ToList();

            if (list != null)
            {
                var vr = list.OrderBy(x => x.FileVersion).FirstOrDefault();
                if (vr != null)
                    return vr.FileVersion;
            }

            return string.Empty;
        }
    }
}
