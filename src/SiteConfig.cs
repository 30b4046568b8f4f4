/*
 * Loads one site definition per file in a directory and answers per-site setting lookups. The
 * constructor lists the directory, hands each readable file to ConfigFileParser.ParseStream, reads
 * values with ConfigFileParser.GetValue, normalizes them into a SiteEntry and stores it in a
 * dictionary keyed by the file name. All parsing happens in the constructor, and the getters only
 * read that dictionary, returning a fixed fallback for names it lacks. GetPorts builds the set of
 * listening ports from the stored entries and caches it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Hosting {
	sealed class SiteConfig {
		/// <summary>
		/// After construction this holds exactly the keys of sites, or null when no site was
		/// loaded, so SiteCount is 0 in that case.
		/// </summary>
		private string [] siteNames;
		private readonly Dictionary <string, SiteEntry> sites = new Dictionary <string, SiteEntry> ();
		/// <summary>
		/// Cache filled by the first GetPorts call; sites does not change after the constructor, so
		/// the cached array stays valid.
		/// </summary>
		private int[] ports = null;

		private readonly string basePath = "";

		/// <summary>
		/// Settings for one site, built from one config file with defaults applied for keys the
		/// file omits.
		/// </summary>
		private struct SiteEntry {
			public int Port;
			public bool UseHttps;
			public string [] Hosts;
			public string VirtualPath;
			public string [] DenyFrom;
			public string PhysicalPath;
			public bool NoLog;
			public bool UseGzip;
			public AppHostSettings AppHost;
		};

		/// <summary>
		/// Settings read from the optional AppHost key; AppName is the site's file name, not a
		/// value from the file.
		/// </summary>
		public class AppHostSettings {
			public string AppName;
			public string Command;
			public string WorkRoot;
			public int Port;
			public string Environment;
			public string User;
			public string ErrorLog;
			public string OutputLog;
		};

		/// <summary>
		/// Throws for a blank path or a missing directory; if the files cannot be listed or none
		/// qualify, it returns with no sites.
		/// </summary>
		public SiteConfig (string path) {
			if (string.IsNullOrEmpty (path) || path.Trim () == "") {
				throw new Exception ("Error, path is null!");
			}
			path = Path.GetFullPath (path);
			if (!Directory.Exists (path)) {
				throw new Exception ("Error, Path not found!");
			}
			DirectoryInfo dir = new DirectoryInfo (path);
			FileInfo [] fileInfos;
			try {
				fileInfos = dir.GetFiles ();
			} catch {
				fileInfos = null;
			}
			if (fileInfos != null) {
				List <string> FileList = new List <string> ();
                for (int i = 0; i < fileInfos.Length; ++i) {
                    // Files whose names start with '~' or '.' or end with '~' are skipped, so
                    // hidden and backup files are not read as sites.
                    if (fileInfos[i].Name[0] != '~' && fileInfos[i].Name[0] != '.' && !fileInfos[i].Name.EndsWith("~")) {
                        FileList.Add(fileInfos[i].Name);
                    }
                }
				siteNames = FileList.Count > 0 ? FileList.ToArray () : null;
			}
			basePath = path;

			if (fileInfos == null || siteNames == null || siteNames.Length < 1) {
				return;
			}

			for (int i = 0; i < siteNames.Length; ++i) {
				string fileName = Path.Combine (basePath, siteNames [i]);
				string str;
				FileStream fs = null;
				try {
					fs = new FileStream (fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				} catch {
					// A file that cannot be opened is skipped and never reaches sites, so the name
					// list rebuilt at the end leaves it out.
					continue;
				}
				SiteEntry g = new SiteEntry ();
				Dictionary <string, List <string>> dic;
				// The stream is closed once parsed, also when parsing throws.
				try {
					dic = ConfigFileParser.ParseStream (fs);
				} finally {
					fs.Close ();
					fs.Dispose ();
				}
				// When the root key is missing or empty, the site serves "/" from the default
				// directory.
				str = ConfigFileParser.GetValue (dic, "root");
				if (string.IsNullOrEmpty (str)) {
					str = "/ /var/www/default/";
				}
				str = str.Trim ();
				// The first space splits the virtual path from the physical path. For example,
				// "/app /srv/app" gives "/app/" and "/srv/app" plus the platform separator. With
				// no space, the whole value becomes the physical path unchanged and the virtual
				// path is "/".
				int str_pos = str.IndexOf (' ');
				if (str_pos < 1) {
					g.VirtualPath = "/";
					g.PhysicalPath = str;
				} else {
					g.VirtualPath = str.Substring (0, str_pos);
					g.PhysicalPath = str.Substring (str_pos + 1);
					g.VirtualPath = g.VirtualPath.Trim ();
					if (g.VirtualPath [g.VirtualPath.Length - 1] != '/') {
						g.VirtualPath += '/';
					}
					g.PhysicalPath = g.PhysicalPath.Trim ();
					if (!g.PhysicalPath.EndsWith (Path.DirectorySeparatorChar.ToString ())) {
						g.PhysicalPath += Path.DirectorySeparatorChar.ToString ();
					}
				}
				int _port = ReadPort (dic);
                g.Port = _port;
				str = ConfigFileParser.GetValue (dic, "DenyFrom");
				if (!string.IsNullOrEmpty (str)) {
                    // Entries may be separated by ',' or ';'. Empty pieces are dropped and each
                    // entry is trimmed, so "a, b;;c" gives three entries. When the key is absent,
                    // DenyFrom stays null.
                    string[] arr = str.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    g.DenyFrom = new string[arr.Length];
                    for (int j = 0; j < arr.Length; ++j)
                        g.DenyFrom[j] = arr[j].Trim();
                }

				// "Hosts" is tried first and "Host" is the fallback. When neither is set, the
				// single entry "*" is used.
				str = ConfigFileParser.GetValue (dic, "Hosts");
                if (string.IsNullOrEmpty(str))
                    str = ConfigFileParser.GetValue(dic, "Host");
				if (!string.IsNullOrEmpty (str)) {
                    string[] arr = str.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    g.Hosts = new string[arr.Length];
                    for (int j = 0; j < arr.Length; ++j)
                        g.Hosts[j] = arr[j].Trim();
                } else {
					g.Hosts = new string[] { "*" };
				}
				// This and the two flags below accept yes, true or on in any letter case. Any
				// other value, or a missing key, leaves the flag false.
				str = ConfigFileParser.GetValue (dic, "usehttps");
				if (!string.IsNullOrEmpty (str)) {
					str = str.ToLower ();
					if (str == "yes" || str == "true" || str == "on") {
						g.UseHttps = true;
                    } else {
                        g.UseHttps = false;
                    }
                } else {
					g.UseHttps = false;
				}
				str = ConfigFileParser.GetValue (dic, "nolog");
				if (!string.IsNullOrEmpty (str)) {
                    str = str.ToLower();
					if (str == "yes" || str == "true" || str == "on") {
						g.NoLog = true;
					} else {
						g.NoLog = false;
                    }
                } else {
					g.NoLog = false;
				}
                str = ConfigFileParser.GetValue(dic, "usegzip");
                if (!string.IsNullOrEmpty(str)) {
                    str = str.ToLower();
                    if (str == "yes" || str == "true" || str == "on") {
                        g.UseGzip = true;
                    } else {
                        g.UseGzip = false;
                    }
                } else { 
                    g.UseGzip = false;
                }
                // Surrounding braces and quotes are stripped, then ';' separates key=value pairs.
                // For example, "{cmd=/opt/app/run;port=9000}" gives Command "/opt/app/run",
                // WorkRoot "/opt/app" and Port 9000.
                str = ConfigFileParser.GetValue(dic, "AppHost");
                if (!string.IsNullOrEmpty(str)) {
                    str = str.Trim(new char[] { '{', '}', '\'', '"' });
                    string[] strarr = str.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

					AppHostSettings fc = new AppHostSettings ();
					fc.AppName = siteNames [i];
					for (int j_ = 0; j_ < strarr.Length; ++j_) {
						int equ_pos = strarr [j_].IndexOf ('=');
						// Pairs with no '=' or an empty key are ignored, and so are unknown keys
						// in the switch below.
						if (equ_pos < 1) {
							continue;
						}
						string sKey = strarr [j_].Substring (0, equ_pos).Trim ();
						string sVal = strarr [j_].Substring (equ_pos + 1).Trim ();
						switch (sKey.ToLower ()) {
						case "cmd":
						case "cmdline":
							fc.Command = sVal;
							// The command's directory is the default work root. An explicit root
							// key still wins whether it comes before or after cmd, because this
							// assignment only fills an empty value.
							string exe_path = Path.GetDirectoryName (sVal);
							if (string.IsNullOrEmpty (fc.WorkRoot)) {
								fc.WorkRoot = exe_path;
							}
							break;
						case "root":
						case "approot":
						case "workroot":
							fc.WorkRoot = sVal;
							break;
						case "port":
						case "ports":
							// A non-numeric or negative port becomes 0.
							if (!int.TryParse (sVal, out fc.Port)) {
								fc.Port = 0;
							}
							if (fc.Port < 0) {
								fc.Port = 0;
							}
							break;
						case "env":
							//KEY1=(VAL1,VAL2);KEY2=(VAL1,VAL2)
							sVal = sVal.Trim (new char[] { '"', '(', ')', '\'' });
							fc.Environment = sVal;
							break;
						case "user":
							fc.User = sVal;
							break;
						case "errlog":
							fc.ErrorLog = sVal;
							break;
						case "outlog":
							fc.OutputLog = sVal;
							break;
						}
					}
					g.AppHost = fc;
                }
				// Dictionary.Add throws on a duplicate key; the catch drops the later entry and
				// keeps the first.
				try {
					sites.Add (siteNames [i], g);
				} catch {
				}
			}

			if (sites.Count < 1) {
				siteNames = null;
				return;
            }
			// The name list is rebuilt from the dictionary so it names only the sites that were
			// actually loaded.
			siteNames = new string [sites.Count];
			sites.Keys.CopyTo (siteNames, 0);
		}

		public int SiteCount { get { return siteNames == null ? 0 : siteNames.Length; } }
		public string [] SiteNames { get { return siteNames; } }

		/// <summary>
		/// Falls back to 80 when the value is empty or not an integer, or when it is outside 1 to
		/// 65534. For example, "70000" gives 80.
		/// </summary>
		private int ReadPort (Dictionary <string, List <string>> dic) {
			string str;
			str = ConfigFileParser.GetValue (dic, "port");
			if (str == "") {
				return 80;
            }
			int _ = 0;
			if (!int.TryParse (str, out _)) {
				return 80;
			}
			if (_ <= 0 || _ >= 65535) {
				_ = 80;
			}
			return _;
		}
		/// <summary>
		/// This and the getters below take the site's file name. A name with no loaded site gives
		/// false, null, "" or 0, depending on the getter.
		/// </summary>
		public bool IsLoggingDisabled (string domain) {
			if (!sites.ContainsKey (domain))
				return false;
			return sites [domain].NoLog;
		}


		public string [] GetHosts (string domain) {
			if (!sites.ContainsKey (domain))
				return null;
			return sites [domain].Hosts;
		}

		public string [] GetDenyFrom (string domain) {
			if (!sites.ContainsKey (domain))
				return null;
			return sites [domain].DenyFrom;
		}

		public string GetVirtualPath (string domain) {
			if (!sites.ContainsKey (domain))
				return null;
			return sites [domain].VirtualPath;
		}

		public string GetPhysicalPath (string domain) {
			if (!sites.ContainsKey (domain))
				return "";
			return sites [domain].PhysicalPath;
		}

		public bool UsesGzip (string domain) {
			if (!sites.ContainsKey (domain)) {
				return false;
			}
			return sites [domain].UseGzip;
		}

		public int GetPort (string domain) {
			if (!sites.ContainsKey (domain)) {
				return 0;
			}
			return sites [domain].Port;
		}
		public AppHostSettings GetAppHost (string domain) {
			if (!sites.ContainsKey (domain)) {
				return null;
			}
			return sites [domain].AppHost;
		}
		public bool UsesHttps (string domain) {
			if (!sites.ContainsKey (domain)) {
				return false;
			}
			return sites [domain].UseHttps;
		}
		/// <summary>
		/// Collects each distinct site port in first-seen order. For example, sites on 80, 80 and
		/// 8080, one of them with HTTPS, give {80, 8080, 443}.
		/// </summary>
		public int [] GetPorts () {
			if (ports != null)
				return ports;
			bool useHttps = false;
			if (sites == null) {
				return null;
			}
			if (sites.Keys.Count < 1) {
				return null;
            }
			List <int> list = new List <int> ();
			foreach (string key in sites.Keys) {
				SiteEntry g = sites [key];
				int _ = g.Port;
				if (g.UseHttps)
					useHttps = true;
				if (!list.Contains (_))
					list.Add (_);
            }
			// Each distinct site port appears once. If any site uses HTTPS, 443 is added when it
			// is not already listed.
			if (list.Count < 1 && !useHttps)
				return null;
			if (useHttps && !list.Contains (443))
				list.Add (443);
			ports = list.ToArray ();
			return ports;
		}
	}
}
