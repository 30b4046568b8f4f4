/*
 * Appends lines stamped with month, day and time to a log file, which is deleted and started over
 * once it reaches 3,000,000 bytes, and writes one integer to a file, replacing its contents; both
 * ignore I/O errors.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Hosting {
  internal class LogWriter
  {
    /// <summary>
    /// Synchronized on a static method locks on the type, so concurrent calls in the process write
    /// one at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void AppendLogLine(string path, string message) {
      var file = path;
      if (string.IsNullOrEmpty(file) || file.Trim() == "") {
        return;
      }
      if (string.IsNullOrEmpty(message) || message.Trim() == "") {
        return;
      }
      message = DateTime.Now.ToString("MM-dd HH:mm:ss") + ": " + message;
      FileInfo info;
      try {
        info = new FileInfo(file);
      } catch {
        return;
      }
      StreamWriter writer = null;
      try {
        if (!info.Exists) {
          writer = info.CreateText();
        } else if (info.Length >= 3000000L) {
          info.Delete();
          info.Refresh();
          writer = info.CreateText();
        } else {
          writer = info.AppendText();
        }
        writer.WriteLine(message);
      } catch {
      } finally {
        if (writer != null) {
          writer.Close();
          writer.Dispose();
        }

        info = null;
      }
    }

    public static void WriteValueFile(string path, int value) {
      if (string.IsNullOrEmpty(path)) {
        return;
      }
      // If the old file cannot be deleted nothing is written; a value of 42 leaves the text "42"
      // with no newline.
      if (File.Exists(path)) {
        try {
          File.Delete(path);
        } catch {
          return;
        }
      }
      StreamWriter writer = null;
      try {
        writer = File.CreateText(path);
        writer.Write(value.ToString());
      } catch {
      } finally {
        if (writer != null) {
          writer.Close();
          writer.Dispose();
        }
      }
    }
  }
}
