/*
 * Loads the server's settings from a renvero configuration file and exposes them as properties.
 * The constructor finds the file and has ConfigFileParser turn it into a key-to-values dictionary.
 * It then passes that dictionary to a series of Init methods, each of which reads its keys through
 * ConfigFileParser.GetValue and applies defaults or limits. Apart from SiteConfigDir, every
 * property has a private setter, and the Init methods are private and called only from the
 * constructor.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Hosting
{
    class RenveroConfig
    {
        private string _SiteConfigDir;
        /// <summary>
        /// Unlike the other properties, its setter is public; InitSitConfigDir sets it to an empty
        /// string when the configured directory is missing or does not exist.
        /// </summary>
        public string SiteConfigDir
        {
            get
            {
                return _SiteConfigDir;
            }
            set
            {
                _SiteConfigDir = value;
            }
        }
        
        private string _SiteLogDir;
        public string SiteLogDir
        {
            get
            {
                return _SiteLogDir;
            }
            private set
            {
                _SiteLogDir = value;
            }
        }
        
        private string _PhpFcgiPath;
        public string PhpFcgiPath
        {
            get
            {
                return _PhpFcgiPath;
            }
            private set
            {
                _PhpFcgiPath = value;
            }
        }
        
        private int _PhpFcgiProcessCount;
        public int PhpFcgiProcessCount
        {
            get
            {
                return _PhpFcgiProcessCount;
            }
            private set
            {
                _PhpFcgiProcessCount = value;
            }
        }

        private string _RunAsUser;
        public string RunAsUser
        {
            get
            {
                return _RunAsUser;
            }
            private set
            {
                _RunAsUser = value;
            }
        }

        private int _MaxTotalMemory;
        public int MaxTotalMemory
        {
            get
            {
                return _MaxTotalMemory;
            }
            private set
            {
                _MaxTotalMemory = value;
            }
        }

        private int _MaxCpuTime;
        public int MaxCpuTime
        {
            get
            {
                return _MaxCpuTime;
            }
            private set
            {
                _MaxCpuTime = value;
            }
        }

        private int _ProcessCount;
        public int ProcessCount
        {
            get
            {
                return _ProcessCount;
            }
            private set
            {
                _ProcessCount = value;
            }
        }
        /// <summary>
        /// Looks for the file in this order: renvero.conf under rootPath (or under the base
        /// directory when rootPath is empty), then renvero.config under the base directory; if
        /// neither exists it throws.
        /// </summary>
        public RenveroConfig (string rootPath = "")
        {
            string confPath = string.IsNullOrEmpty (rootPath) ? Path.Combine (Platform.GetBaseDirectory (), "renvero.conf")
                                    : Path.Combine (rootPath, "renvero.conf");
            if(!File.Exists (confPath))
            {
                confPath = Path.Combine (Platform.GetBaseDirectory (), "renvero.config");
            }
            
            if(!File.Exists (confPath))
            {
                throw new Exception ("Can't fund 'renvero.conf'");
            }

            // The file is opened read-only with FileShare.Read, so other readers can have it open
            // at the same time.
            using (var fs = new FileStream (confPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Dictionary<string, List<string>> args = ConfigFileParser.ParseStream (fs);
                InitSitConfigDir (args);
                InitLog (args);
                InitPhpCgi (args);
                
                // httpd.user is stored exactly as GetValue returns it, without checks.
                RunAsUser = ConfigFileParser.GetValue (args, "httpd.user");
                InitMemConfig (args);
                InitCpuConifg (args);
                InitProcesses (args);
            }
        }
        
        /// <summary>
        /// Example on a 4-core machine: "16" gives 5, an absent key falls back to
        /// Platform.CAN_CREATE_PROCESS, and an unparsable value gives 1.
        /// </summary>
        private void InitProcesses (Dictionary<string, List<string>> args)
        {
            int ps = 0;
            string pstr = ConfigFileParser.GetValue (args, "httpd.processes");
            // An absent or empty value leaves ps at 0; only a value that is present but not a
            // number becomes 1.
            if(!string.IsNullOrEmpty (pstr) && !int.TryParse (pstr, out ps))
            {
                ps = 1;
            }
            if(ps < 1)
            {
                ps = Platform.CAN_CREATE_PROCESS;
            }
            // The cap of ProcessorCount + 1 also applies to the value taken from
            // Platform.CAN_CREATE_PROCESS.
            if(ps > Environment.ProcessorCount + 1)
            {
                ps = Environment.ProcessorCount + 1;
            }
            ProcessCount =  ps;
        }
        /// <summary>
        /// Without the key, MaxCpuTime keeps its default of 0. Otherwise 0 and unparsable values
        /// give 0, other values under 300 (negatives too) become 300, and values above 14400 become
        /// 14400; e.g. "100" gives 300.
        /// </summary>
        private void InitCpuConifg (Dictionary<string, List<string>> args)
        {
            string cpuString = ConfigFileParser.GetValue (args, "httpd.maxcputime");
            if(string.IsNullOrEmpty (cpuString))
                return;
            int cpu;
            if(!int.TryParse (cpuString, out cpu))
            {
                cpu = 0;
            }
            if(cpu < 300 && cpu != 0)
            {
                cpu = 300;
            }
            if(cpu > 3600 * 4)    // for dynamic program
            {
                cpu = 3600 * 4;
            }
            MaxCpuTime =  cpu;
        }
        /// <summary>
        /// httpd.maxtotalmemory wins over httpd.maxmemory. Unparsable values give 0, any other
        /// value under 256 (negatives too) becomes 256, and there is no upper limit.
        /// </summary>
        private void InitMemConfig (Dictionary<string, List<string>> args)
        {
            string memString = ConfigFileParser.GetValue (args, "httpd.maxtotalmemory");
            if(string.IsNullOrEmpty (memString))
            {
                memString = ConfigFileParser.GetValue (args, "httpd.maxmemory");
            }
            if(string.IsNullOrEmpty (memString))
                return;
            int mem;
            if(!int.TryParse (memString, out mem))
            {
                mem = 0;
            }
            if(mem < 256  && mem != 0)
            {
                mem = 256;
            }
            MaxTotalMemory = mem;
        }

        private void InitSitConfigDir (Dictionary<string, List<string>> args)
        {
            string web_dir = ConfigFileParser.GetValue (args, "SiteConfigDir");
            if(!string.IsNullOrEmpty (web_dir))
            {
                // A relative path is prefixed with the base directory by plain string
                // concatenation, not Path.Combine, and then made absolute by GetFullPath.
                if(!web_dir.StartsWith ("/"))
                {
                    web_dir = Platform.GetBaseDirectory () + web_dir;
                }
                SiteConfigDir = Path.GetFullPath (web_dir);
            }

            // A configured directory that does not exist is treated like no setting and leaves an
            // empty string.
            if(string.IsNullOrEmpty (SiteConfigDir) || !Directory.Exists (SiteConfigDir))
            {
                SiteConfigDir = "";
                return;
            }
        }
        
        /// <summary>
        /// Without SiteLogDir the log directory is "log" under the base directory; its existence is
        /// not checked.
        /// </summary>
        private void InitLog (Dictionary<string, List<string>> args)
        {
            string log_dir = ConfigFileParser.GetValue (args, "SiteLogDir");
            if(!string.IsNullOrEmpty (log_dir))
            {
                if(!log_dir.StartsWith ("/"))
                {
                    log_dir = Platform.GetBaseDirectory () + log_dir;
                }
                SiteLogDir = Path.GetFullPath (log_dir);
            }else
            {
                SiteLogDir = Path.Combine (Platform.GetBaseDirectory (), "log");
            }
        }
        
        /// <summary>
        /// Keys are tried in order: php-fcgi.set, php-fcgi, phpcgi. If none is set, PhpFcgiPath and
        /// PhpFcgiProcessCount keep their defaults of null and 0.
        /// </summary>
        private void InitPhpCgi (Dictionary<string, List<string>> args)
        {
            string phpfcgi = ConfigFileParser.GetValue (args, "php-fcgi.set");
            
            if(string.IsNullOrEmpty (phpfcgi))
            {
                phpfcgi = ConfigFileParser.GetValue (args, "php-fcgi");
            }
            if(string.IsNullOrEmpty (phpfcgi))
            {
                phpfcgi = ConfigFileParser.GetValue (args, "phpcgi");
            }
            if(string.IsNullOrEmpty (phpfcgi))
                return;

            // 6 is the process count for a value without a comma and for a count that fails to
            // parse.
            PhpFcgiProcessCount = 6;
            if(phpfcgi.IndexOf (",") < 0)
            {
                PhpFcgiPath = phpfcgi;
                return;
            }
            
             // "path,N" gives the path and N limited to 3..128, e.g. "php,200" gives 128; a
             // non-numeric N makes int.Parse throw, and the catch keeps 6.
             string[] phps = phpfcgi.Split (',');
            if(phps.Length > 1)
            {
                PhpFcgiPath = phps[0];
                try 
                {
                    PhpFcgiProcessCount = int.Parse (phps[1]);
                    if(PhpFcgiProcessCount < 3)
                        PhpFcgiProcessCount = 3;
                    if(PhpFcgiProcessCount > 128)
                        PhpFcgiProcessCount = 128;
                    return;
                }catch
                {
                    return;
                }
            }
        }
    }
}
