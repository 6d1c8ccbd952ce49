/*
 * Static logger that sends each message to the Unity console, optionally prefixed by a local
 * timestamp, and to text files in a log folder. Errors are also appended to a _error.log file, and
 * asserts go only to files: the main log plus _assert.log. The static constructor creates the
 * folder and writes a start banner. Each write creates the folder again if it is missing. A failed
 * file write is reported to the console.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using Application = UnityEngine.Application;

namespace MelvaRex.Utils.Debug {
	using Debug = UnityEngine.Debug;

	public static class DebugUtils {

		/// <summary>
		/// True names the file after the current date in year.month.day form; false uses the
		/// product name, so every session appends to one file.
		/// </summary>
		public static bool dailyLogNames = true;
		public static bool showTimeStamp = true;
		public static bool writeTofile = true;

		// Absolutni cesta k log/ ve slozce ROOT projektu (rodic Assets/, kde lezi i soubory v korenu).
		private static readonly string LOG_DIR = ResolveLogDir();
		/// <summary>
		/// Takes the parent of Application.dataPath, so &lt;project&gt;/Assets gives
		/// &lt;project&gt;/log; if the parent is empty or the call throws, it falls back to the
		/// relative "log".
		/// </summary>
		private static string ResolveLogDir() {
			try {
				string projectRoot = Path.GetDirectoryName(Application.dataPath); // rodic Assets/ = koren projektu (= slozka EXE)
				return string.IsNullOrEmpty(projectRoot) ? "log" : Path.Combine(projectRoot, "log");
			} catch { return "log"; }
		}

		/// <summary>
		/// Static field initializers run before this body, so LOG_DIR is already resolved here.
		/// </summary>
		static DebugUtils() {
			if(!writeTofile) return;

			try {
				if(!Directory.Exists(LOG_DIR))
					Directory.CreateDirectory(LOG_DIR);
			} catch { }
			
			WriteToFile($"**************************\n*** LOGGING STARTED... ***\n**************************" + $"\nversion " + Application.version + "\nunity " + Application.unityVersion);
		}

		/// <summary>
		/// The text written is always "False", since it is written only when the condition fails;
		/// asserts never reach the console.
		/// </summary>
		public static void Assert(bool condition) {
			if(!condition)
				WriteAssertToFile(condition.ToString());
		}

		public static void Assert(bool condition, string reason) {
			if(!condition)
				WriteAssertToFile(reason);
		}

		public static void Log(string what) {
			WriteToFile(what);
			Debug.Log(WrapMessage(what));
		}

		/// <summary>
		/// string.Format is used, so literal braces in the message must be doubled or it throws.
		/// </summary>
		public static void Log(string what, params object[] args) {
			string ret = string.Format(what, args);
			WriteToFile(ret);
			Debug.Log(WrapMessage(ret));
		}

		public static void LogWarning(string what) {
			string wrappedMessage = WrapMessage(what);
			WriteWarnToFile(what);
			Debug.LogWarning(wrappedMessage);
		}

		public static void LogWarning(string what, params object[] args) {
			string ret = string.Format(what, args);
			WriteWarnToFile(ret);
			Debug.LogWarning(WrapMessage(ret));
		}

		/// <summary>
		/// The file gets the raw message, and only the console copy gets the timestamp prefix.
		/// </summary>
		public static void LogError(string what) {
			string wrappedMessage = WrapMessage(what);
			WriteErrorToFile(what);
			Debug.LogError(wrappedMessage);
		}

		public static void LogError(string what, params object[] args) {
			string ret = string.Format(what, args);
			WriteErrorToFile(ret);
			Debug.LogError(WrapMessage(ret));
		}

		public static void LogError(string what, Exception e) {
			string ret = what + "\nException:\n" + e;
			WriteErrorToFile(ret);
			Debug.LogError(WrapMessage(ret));
		}

		private static string WrapMessage(string message) {
			return showTimeStamp ? $"[{DateTime.Now}] {message}" : message;
		}

		private static void WriteAssertToFile(string message) {
			WriteToFile(message, $"ASSERT", null, false, true);
		}

		private static void WriteErrorToFile(string message) {
			WriteToFile(message, $"ERROR ", null, true, false);
		}

		private static void WriteToFile(string message) {
			WriteToFile(message, $"INFO  ", null, false, false);
		}

		private static void WriteWarnToFile(string message) {
			WriteToFile(message, $"WARN  ", null, false, false);
		}

		private static void WriteToFile(string message, string type, Exception exception, bool errorLog, bool assertLog) {
			if(!writeTofile) return;

			// Opakovani vytvorit slozku kdyz mezitim zmizela
			try {
				if(!Directory.Exists(LOG_DIR))
					Directory.CreateDirectory(LOG_DIR);
			} catch { return; }

			// Both are recomputed on every write, so with dailyLogNames on, a session crossing
			// midnight continues in a new file.
			string name = dailyLogNames ? $"{DateTime.Now.ToString("yyyy.MM.dd")}" : $"{Application.productName}";
			string path = $"{LOG_DIR}" + Path.DirectorySeparatorChar + $"{name}.log";

			string timeStamp = DateTime.Now.ToString("HH:mm:ss.fff");
			// Later lines are indented by 22 spaces, the width of the 6-character type, a space,
			// the 14-character [HH:mm:ss.fff] and a space, so they line up under the message text.
			message = message.Replace("\n", "\n                      ") + Environment.NewLine;
			message = $"{type} [{timeStamp}] {message}";

			try {
				File.AppendAllText(path, message);
				if(errorLog)
					File.AppendAllText($"{LOG_DIR}" + Path.DirectorySeparatorChar + $"{name}_error.log", message);

				if(assertLog)
					File.AppendAllText($"{LOG_DIR}" + Path.DirectorySeparatorChar + $"{name}_assert.log", message);

			} catch (Exception e) {
				// Failure goes to the console only, with FileUtils.WhoIsLocking's result for the
				// main log path; the message is not retried.
				Debug.LogError(e);

				string lockingProcesses = JsonUtils.SerializeData(FileUtils.WhoIsLocking(path));
				Debug.LogError($"locked processes: {lockingProcesses}");
			}
		}

		/// <summary>
		/// Keeps both ends of long text: cutOffset is 1000/2 - 5/2 = 498, so a 1500-character
		/// message becomes its first 498 characters, " ... " and its last 498 characters, 1001 in
		/// all.
		/// </summary>
		private static string ReduceMsg(string msg) {
			int msgMaxLen = 1000;
			string separator = " ... ";
			if (msg.Length > msgMaxLen) {
				int cutOffset = msgMaxLen / 2 - separator.Length / 2;
				string begin = msg.Remove(cutOffset, msg.Length - cutOffset);
				string end = msg.Remove(0, msg.Length - cutOffset);
				return begin + separator + end;
			}

			return msg;
		}

		/// <summary>
		/// Frames start at this method itself, and only method names are written, one per line,
		/// through Log to both file and console.
		/// </summary>
		public static void LogCallStack() {
			StackFrame[] frames = new StackTrace().GetFrames();
			StringBuilder str = new StringBuilder();
			foreach (var frame in frames) {
				str.Append(frame.GetMethod().Name + Environment.NewLine);
			}
			Log(str.ToString());
 		}

		/// <summary>
		/// The exception is created but never thrown; it goes to the Unity console only and not to
		/// the log files.
		/// </summary>
		public static void LogException(string msg) {
			Debug.LogException(new Exception(msg));
		}

	}
}
