/*
 * Finds, checks and loads a native library built for the current platform, and gives apps a way to
 * start that work. Constructing a ProprietaryAppSuiteApplication calls AspHelper.Prepare, which
 * queues InitializeForASP on the thread pool unless initialization has already finished.
 * InitializeForASP builds search paths from the calling assembly's location and the OS
 * architecture, and takes the first library file that exists and can be read. It then compares
 * that file's SHA-256 hex digest with a per-runtime table, loads the library and stores four
 * export addresses in static fields. Each failure along that path ends the process through
 * Environment.FailFast, and its path pieces, names, digests and messages come from
 * StringResources, which unmasks one byte table once and decodes and caches substrings by index on
 * demand.
 */
using CybeLor.Collections;
using Microsoft.Extensions.Logging;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CybeLor.AppSuite
{
    /// <summary>
    /// Extensions for <see cref="IApplication"/>.
    /// </summary>
    public static class ProprietaryApplicationExtensions
    {
        /// <summary>
        /// Check whether given <see cref="IApplication"/> is a <see cref="IProprietaryApplication"/> or not.
        /// </summary>
        /// <param name="app"><see cref="IApplication"/>.</param>
        /// <returns>True if <paramref name="app"/> is a <see cref="IProprietaryApplication"/>.</returns>
        public static bool IsProprietary(this IApplication app) =>
            app is IProprietaryApplication;
    }
}

namespace CybeLor.AppSuite
{
	/// <summary>
	/// ASP helper.
	/// </summary>
	internal static class AspHelper
	{
		// Fields.
		static nint AddRequestFunc;
		/// <summary>
		/// Like AddRequestFunc, these export addresses stay zero until InitializeForASP gets past
		/// its checks, and only that method assigns them.
		/// </summary>
		static nint AddResponseFunc;
		static nint CreateASPFunc;
		/// <summary>
		/// Expected digests keyed by runtime id, filled once in the static constructor; an entry
		/// whose value equals GetString7 makes the file hash step be skipped.
		/// </summary>
		static readonly IDictionary<string, string> DynamicLibraryHashSHA256s;
		static nint InitializeFunc;
		/// <summary>
		/// Set to true only at the end of InitializeForASP, inside the lock; Prepare and the first
		/// check in InitializeForASP read it without the lock.
		/// </summary>
		static bool IsInitialized;
		/// <summary>
		/// Null when no IAppSuiteApplication existed when this type was initialized; because it is
		/// readonly, logging then stays off for the life of the process.
		/// </summary>
		static readonly ILogger? Logger;
		/// <summary>
		/// Serializes InitializeForASP, so concurrently queued calls load the library at most once.
		/// </summary>
		static readonly Lock Lock = new();


		// Initialize.
		static AspHelper()
		{
			// Seven runtime-id entries. The values for the GetString26 and GetString27 keys are
			// the GetString7 value, so a lookup there succeeds but no hash is computed; the other
			// values each decode 64 bytes, the length of a hex SHA-256 digest.
			DynamicLibraryHashSHA256s = new Dictionary<string, string>()
			{
				{ StringResources.GetString22(), StringResources.GetString23() },
				{ StringResources.GetString24(), StringResources.GetString25() },
				{ StringResources.GetString26(), StringResources.GetString7() },
				{ StringResources.GetString27(), StringResources.GetString7() },
				{ StringResources.GetString28(), StringResources.GetString29() },
				{ StringResources.GetString30(), StringResources.GetString31() },
				{ StringResources.GetString32(), StringResources.GetString33() },
			};
			Logger = IAppSuiteApplication.CurrentOrNull?.LoggerFactory.CreateLogger(typeof(AspHelper));
		}


		// Initialize for ASP module.
		static void InitializeForASP()
		{
			// check state
			if (IsInitialized)
				return;
			// Double-checked: the unlocked test avoids the lock once loading has succeeded, and
			// the repeat inside the lock stops a thread that waited here from loading a second
			// time.
			lock (Lock)
			{
				if (IsInitialized)
					return;

				// select search paths
				var codeBase = Assembly.GetCallingAssembly().GetName().CodeBase;
				// Order matters because the search loop takes the first existing file: the base
				// directory comes first, then the runtime-specific subfolder.
				var searchPaths = new List<string>();
				string? dynamicLibraryHashSHA256;
				// A directory is taken only from a code base that starts with GetString0 and is
				// longer than 7 characters. On Windows the first 8 characters are cut and slashes
				// become backslashes; elsewhere the first 7 are cut.
				if (!string.IsNullOrEmpty(codeBase) && codeBase.StartsWith(StringResources.GetString0()) && codeBase.Length > 7)
				{
					var searchPath = Platform.IsWindows
						? Path.GetDirectoryName(codeBase.Substring(8).Replace('/', '\\'))
						: Path.GetDirectoryName(codeBase.Substring(7));
					if (!string.IsNullOrEmpty(searchPath))
						searchPaths.Add(searchPath);
				}
				if (searchPaths.IsNotEmpty())
				{
					var platformName = Platform.IsWindows
						? StringResources.GetString1()
						: (Platform.IsMacOS
							? StringResources.GetString2()
							: StringResources.GetString3());
					// runtimeId joins the platform name and an architecture suffix; for example,
					// X64 on Windows gives GetString1 + GetString5. Any other architecture yields
					// the GetString7 value alone.
					var runtimeId = RuntimeInformation.OSArchitecture switch
					{
						Architecture.Arm64 => platformName + StringResources.GetString4(),
						Architecture.X64 => platformName + StringResources.GetString5(),
						Architecture.X86 => platformName + StringResources.GetString6(),
						_ => StringResources.GetString7(),
					};
					// The subfolder is searchPaths[0] combined with GetString8, runtimeId and
					// GetString9, so it is tried only after the base directory.
					searchPaths.Add(Path.Combine(searchPaths[0], StringResources.GetString8(), runtimeId, StringResources.GetString9()));
					// If runtimeId has no entry, the expected hash stays null; a file found later
					// is hashed and its digest can never equal null, so the comparison below
					// fails.
					DynamicLibraryHashSHA256s.TryGetValue(runtimeId, out dynamicLibraryHashSHA256);
				}
				else
				{
					// Without a base directory there is nothing to search; FailFast ends the
					// process and does not return.
					Environment.FailFast(StringResources.GetString10());
					dynamicLibraryHashSHA256 = StringResources.GetString7();
				}

				// select file path
				var dynamicLibraryName = Platform.IsWindows
					? StringResources.GetString11()
					: (Platform.IsMacOS
						? StringResources.GetString12()
						: StringResources.GetString13());

				// find DLL
				string? dynamicLibraryPath = null;
				// Stays null when no candidate is read; the empty-path check below ends the
				// process in that case before the hash comparison matters.
				string? dynamicLibraryHashSHA256Actual = null;
				foreach (var path in searchPaths)
				{
					var aspDynamicLibraryPath = Path.Combine(path, dynamicLibraryName);
					// A missing file moves the loop on to the next candidate path.
					if (!Global.RunOrDefault(()=> File.Exists(aspDynamicLibraryPath), false))
						continue;
					try
					{
						// When the expected value is the GetString7 value, no digest is computed
						// and the actual value is set to that same value, so the comparison below
						// passes.
						if (dynamicLibraryHashSHA256 != StringResources.GetString7())
						{
							using var stream = new FileStream(aspDynamicLibraryPath, FileMode.Open, FileAccess.Read, FileShare.Read);
							using var sha256 = SHA256.Create();
							// Convert.ToHexString produces uppercase hex, so the result is lowered
							// before the case-sensitive comparison with the table value.
							dynamicLibraryHashSHA256Actual = Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant();
						}
						else
							dynamicLibraryHashSHA256Actual = StringResources.GetString7();
					}
					catch (Exception ex)
					{
						// A read or hash error is logged with the path and the next candidate is
						// tried; if none succeeds, dynamicLibraryPath stays null.
						Logger?.LogError(ex, StringResources.GetString14(), aspDynamicLibraryPath);
						continue;
					}
					// The first readable existing file wins; later paths are not examined even
					// when this file's digest goes on to fail the check.
					dynamicLibraryPath = aspDynamicLibraryPath;
					break;
				}
				if (string.IsNullOrEmpty(dynamicLibraryPath))
					Environment.FailFast(StringResources.GetString15());
				// String != compares ordinally and case-sensitively; any mismatch, a null expected
				// hash included, ends the process.
				if (dynamicLibraryHashSHA256 != dynamicLibraryHashSHA256Actual)
					Environment.FailFast(StringResources.GetString16());

				// load DLL
				if (!NativeLibrary.TryLoad(dynamicLibraryPath, out nint handle))
					Environment.FailFast(StringResources.GetString17());
				// All four exports must resolve. The || chain stops at the first missing one,
				// which leaves the later fields unassigned before FailFast ends the process.
				if (!NativeLibrary.TryGetExport(handle, StringResources.GetString18(), out AddRequestFunc)
					|| !NativeLibrary.TryGetExport(handle, StringResources.GetString19(), out AddResponseFunc)
					|| !NativeLibrary.TryGetExport(handle, StringResources.GetString20(), out CreateASPFunc)
					|| !NativeLibrary.TryGetExport(handle, StringResources.GetString21(), out InitializeFunc))
				{
					Environment.FailFast(StringResources.GetString16());
				}
				// Reached only after the file, digest and all four exports have passed their
				// checks.
				IsInitialized = true;
			}
		}


		/// <summary>
		/// Prepare environment for ASP.
		/// </summary>
		public static void Prepare()
		{
			// Does not block the caller: the load runs on a pool thread, so the application
			// constructor returns before the library is verified. Several calls made before
			// loading finishes can each queue work; the lock lets only one of them load.
			if (!IsInitialized)
				ThreadPool.QueueUserWorkItem(_ => InitializeForASP());
		}
	}
}

namespace CybeLor.AppSuite
{
	/// <summary>
	/// Proprietary application of App Suite.
	/// </summary>
	public abstract class ProprietaryAppSuiteApplication : AppSuiteApplication, IProprietaryApplication
	{
		/// <summary>
		/// Initialize new <see cref="ProprietaryAppSuiteApplication"/> instance and prepare the native helper.
		/// </summary>
		protected ProprietaryAppSuiteApplication() =>
			AspHelper.Prepare();
	}
}

namespace Resources
{
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal class StringResources
	{
		/// <summary>
		/// Masked bytes; the static constructor unmasks them in place, and DecodeString then reads
		/// UTF-8 text out of them by offset and length.
		/// </summary>
		internal static byte[] EncodedBytes;
		/// <summary>
		/// One slot per GetStringN accessor; each slot stays null until its accessor first runs.
		/// </summary>
		internal static string?[] CachedStrings;

		/// <summary>
		/// Decodes length bytes starting at offset as UTF-8 and stores the result at index, so
		/// later calls to the same accessor return the cached string without decoding again.
		/// </summary>
		static string DecodeString(int index, int offset, int length)
		{
			var s = Encoding.UTF8.GetString(EncodedBytes, offset, length);
			CachedStrings[index] = s;
			return s;
		}

		/// <summary>
		/// Offsets run on from one entry to the next: GetString0 reads bytes 0 to 6, so GetString1
		/// starts at 7 and reads 3, and GetString2 starts at 10. GetString7 reads zero bytes at
		/// offset 32, which is also where GetString8 starts.
		/// </summary>
		public static string GetString0() => CachedStrings[0] ?? DecodeString(0, 0, 7);
		public static string GetString1() => CachedStrings[1] ?? DecodeString(1, 7, 3);
		public static string GetString2() => CachedStrings[2] ?? DecodeString(2, 10, 3);
		public static string GetString3() => CachedStrings[3] ?? DecodeString(3, 13, 5);
		public static string GetString4() => CachedStrings[4] ?? DecodeString(4, 18, 6);
		public static string GetString5() => CachedStrings[5] ?? DecodeString(5, 24, 4);
		public static string GetString6() => CachedStrings[6] ?? DecodeString(6, 28, 4);
		public static string GetString7() => CachedStrings[7] ?? DecodeString(7, 32, 0);
		public static string GetString8() => CachedStrings[8] ?? DecodeString(8, 32, 8);
		public static string GetString9() => CachedStrings[9] ?? DecodeString(9, 40, 6);
		public static string GetString10() => CachedStrings[10] ?? DecodeString(10, 46, 49);
		public static string GetString11() => CachedStrings[11] ?? DecodeString(11, 95, 13);
		public static string GetString12() => CachedStrings[12] ?? DecodeString(12, 108, 18);
		public static string GetString13() => CachedStrings[13] ?? DecodeString(13, 126, 15);
		public static string GetString14() => CachedStrings[14] ?? DecodeString(14, 141, 38);
		public static string GetString15() => CachedStrings[15] ?? DecodeString(15, 179, 25);
		public static string GetString16() => CachedStrings[16] ?? DecodeString(16, 204, 25);
		public static string GetString17() => CachedStrings[17] ?? DecodeString(17, 229, 30);
		public static string GetString18() => CachedStrings[18] ?? DecodeString(18, 259, 18);
		public static string GetString19() => CachedStrings[19] ?? DecodeString(19, 277, 18);
		public static string GetString20() => CachedStrings[20] ?? DecodeString(20, 295, 16);
		public static string GetString21() => CachedStrings[21] ?? DecodeString(21, 311, 9);
		public static string GetString22() => CachedStrings[22] ?? DecodeString(22, 320, 11);
		/// <summary>
		/// The 64-byte entries at offsets 331, 404, 493, 564 and 635 are the values in AspHelper's
		/// digest table.
		/// </summary>
		public static string GetString23() => CachedStrings[23] ?? DecodeString(23, 331, 64);
		public static string GetString24() => CachedStrings[24] ?? DecodeString(24, 395, 9);
		public static string GetString25() => CachedStrings[25] ?? DecodeString(25, 404, 64);
		public static string GetString26() => CachedStrings[26] ?? DecodeString(26, 468, 9);
		public static string GetString27() => CachedStrings[27] ?? DecodeString(27, 477, 7);
		public static string GetString28() => CachedStrings[28] ?? DecodeString(28, 484, 9);
		public static string GetString29() => CachedStrings[29] ?? DecodeString(29, 493, 64);
		public static string GetString30() => CachedStrings[30] ?? DecodeString(30, 557, 7);
		public static string GetString31() => CachedStrings[31] ?? DecodeString(31, 564, 64);
		public static string GetString32() => CachedStrings[32] ?? DecodeString(32, 628, 7);
		/// <summary>
		/// The last entry ends at 635 + 64 = 699, the end of the data these accessors read.
		/// </summary>
		public static string GetString33() => CachedStrings[33] ?? DecodeString(33, 635, 64);

		static StringResources()
		{
			// Sized for the 34 accessors GetString0 through GetString33.
			CachedStrings = new string?[34];
			EncodedBytes = new byte[] { 204, 194, 196, 204, 148, 128, 131, 218, 203, 205, 207, 210, 222, 203, 205, 203, 207, 195, 149, 216, 204, 210, 138, 137, 159, 203, 134, 133, 155, 207, 140, 131, 248, 254, 230, 253, 231, 226, 233, 254, 236, 226, 244, 232, 240, 226, 209, 235, 251, 249, 244, 252, 190, 235, 243, 189, 254, 252, 243, 240, 226, 242, 180, 241, 131, 153, 141, 138, 154, 128, 158, 148, 194, 128, 143, 143, 146, 134, 141, 139, 137, 219, 140, 145, 155, 223, 157, 142, 129, 150, 157, 147, 154, 142, 218, 180, 185, 187, 128, 172, 162, 191, 169, 191, 236, 167, 172, 173, 170, 174, 166, 132, 169, 171, 144, 188, 178, 175, 185, 175, 252, 183, 169, 189, 191, 181, 184, 188, 72, 106, 91, 89, 102, 74, 64, 93, 71, 81, 14, 82, 73, 97, 69, 76, 86, 94, 92, 25, 74, 80, 28, 94, 83, 95, 83, 68, 90, 86, 64, 80, 42, 104, 96, 108, 109, 100, 127, 120, 111, 35, 111, 103, 38, 124, 116, 100, 110, 115, 101, 87, 127, 107, 117, 107, 119, 51, 124, 120, 116, 101, 117, 103, 19, 75, 6, 6, 26, 79, 10, 2, 23, 13, 4, 79, 47, 9, 7, 10, 8, 9, 29, 26, 10, 95, 18, 28, 6, 26, 6, 20, 86, 27, 29, 23, 56, 42, 58, 48, 96, 26, 34, 44, 32, 47, 37, 97, 50, 40, 100, 41, 53, 58, 60, 121, 48, 62, 40, 52, 36, 54, 112, 61, 63, 53, 38, 52, 216, 210, 134, 235, 203, 200, 197, 195, 241, 192, 210, 200, 214, 211, 231, 202, 212, 207, 221, 193, 202, 252, 212, 216, 209, 216, 227, 210, 196, 222, 196, 193, 201, 228, 230, 253, 235, 247, 248, 200, 236, 231, 211, 226, 244, 238, 244, 241, 217, 244, 246, 237, 251, 231, 232, 213, 243, 224, 248, 194, 226, 246, 224, 240, 134, 130, 134, 156, 150, 194, 141, 159, 143, 213, 212, 213, 211, 212, 128, 131, 200, 158, 202, 156, 201, 207, 206, 156, 199, 149, 149, 195, 199, 194, 149, 145, 242, 168, 251, 241, 250, 174, 252, 253, 163, 167, 249, 165, 162, 241, 243, 247, 238, 237, 234, 191, 189, 238, 229, 237, 179, 230, 224, 230, 230, 228, 236, 177, 29, 26, 76, 26, 79, 73, 27, 26, 17, 23, 20, 77, 79, 73, 81, 93, 23, 67, 14, 13, 14, 90, 10, 95, 2, 86, 7, 83, 85, 2, 5, 3, 61, 111, 109, 56, 61, 107, 62, 62, 99, 50, 55, 57, 99, 53, 54, 60, 123, 126, 122, 44, 38, 39, 120, 45, 113, 112, 40, 36, 47, 46, 32, 32, 14, 10, 95, 15, 8, 93, 88, 93, 82, 82, 5, 80, 86, 2, 7, 92, 72, 79, 72, 65, 17, 12, 4, 80, 19, 1, 29, 71, 66, 24, 7, 13, 103, 51, 126, 125, 57, 38, 34, 96, 35, 49, 45, 119, 114, 115, 112, 112, 62, 105, 97, 97, 105, 62, 100, 63, 97, 103, 51, 51, 110, 49, 49, 54, 156, 147, 155, 154, 157, 157, 149, 148, 195, 148, 149, 152, 192, 158, 150, 192, 143, 141, 221, 220, 138, 138, 221, 141, 214, 209, 132, 211, 208, 142, 130, 140, 186, 187, 238, 188, 188, 186, 234, 235, 180, 178, 180, 176, 227, 240, 237, 235, 183, 227, 174, 173, 174, 250, 165, 254, 161, 242, 245, 240, 162, 246, 161, 243, 210, 141, 223, 143, 216, 219, 217, 213, 135, 129, 129, 131, 213, 211, 209, 131, 195, 204, 205, 207, 203, 153, 205, 203, 199, 146, 149, 200, 195, 207, 150, 193, 172, 173, 240, 240, 175, 250, 254, 249, 166, 244, 249, 163, 160, 255, 253, 245, 236, 185, 239, 235, 169, 182, 178, 240, 170, 235, 230, 230, 225, 239, 176, 176, 18, 74, 25, 25, 74, 25, 78, 76, 23, 22, 20, 19, 17, 31, 29, 18, 12, 11, 10, 14, 8, 15, 10, 91, 11, 85, 85, 1, 15, 86, 5, 4, 105, 59, 109, 60, 107, 108, 61, 61, 53, 101, 54, 98, 52, 54, 60, 61, 120, 45, 123, 43, 123, 39, 47, 47, 42, 37, 115 };
			// Runs once in the static constructor, before any accessor reads the table, and turns
			// each byte into byte ^ index ^ 170. The cast to byte keeps only the low 8 bits of the
			// mask: for index 300 (0x12C), 300 ^ 170 keeps 44 ^ 170 = 134.
			for (var i = 0; i < EncodedBytes.Length; i++)
				EncodedBytes[i] = (byte)(EncodedBytes[i] ^ i ^ 170);
		}
	}
}
