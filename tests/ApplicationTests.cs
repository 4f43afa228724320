/*
 * Tests that a plain application is not proprietary, then run the built example as its own dotnet
 * process and check its printed results, nonzero exit code and error text. They run it once from
 * the example directory and once from a temporary copy where the platform's helper library file
 * holds other content.
 */
using CybeLor.AppSuite;
using Resources;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace CybeLor.AppSuite.Tests
{
	public class ApplicationTests
	{
		class PlainApplication : AppSuiteApplication
		{ }


		/// <summary>
		/// Single throws if the build set no "ExampleDirectory" metadata entry, or set more than
		/// one.
		/// </summary>
		static readonly string ExampleDirectory = typeof(ApplicationTests).Assembly
			.GetCustomAttributes<AssemblyMetadataAttribute>().Single(it => it.Key == "ExampleDirectory").Value!;


		// Run the example with its standard input held open, as a running application keeps it.
		static (int ExitCode, string Output, string Error) RunExample(string directory)
		{
			using var process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(directory, "CybeLor.AppSuite.Example.dll"))
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			})!;
			// Both streams are read before waiting, so a full pipe cannot block the child while
			// the test waits on it.
			var output = process.StandardOutput.ReadToEndAsync();
			var error = process.StandardError.ReadToEndAsync();
			if (!process.WaitForExit(60_000))
			{
				process.Kill();
				Assert.Fail("The example did not end.");
			}
			return (process.ExitCode, output.Result, error.Result);
		}


		[Fact]
		public void PlainApplicationIsNotProprietary() =>
			Assert.False(new PlainApplication().IsProprietary());


		[Fact]
		public void ProprietaryApplicationPreparesHelperWhichFailsFastWhenNotFound()
		{
			var (exitCode, output, error) = RunExample(ExampleDirectory);
			// TrimEntries drops a trailing '\r', so Windows line ends still give exactly "False"
			// and "True".
			Assert.Equal(["False", "True"], output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
			Assert.NotEqual(0, exitCode);
			Assert.Contains(StringResources.GetString15(), error);
		}


		[Fact]
		public void HelperWithOtherContentIsRefused()
		{
			var directory = Directory.CreateTempSubdirectory().FullName;
			try
			{
				foreach (var file in Directory.GetFiles(ExampleDirectory))
					File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
				var libraryName = Platform.IsWindows
					? StringResources.GetString11()
					: (Platform.IsMacOS ? StringResources.GetString12() : StringResources.GetString13());
				File.WriteAllText(Path.Combine(directory, libraryName), "not the helper");
				var (exitCode, _, error) = RunExample(directory);
				Assert.NotEqual(0, exitCode);
				Assert.Contains(StringResources.GetString16(), error);
			}
			finally
			{
				// Runs in finally, so the copy is removed even when an assertion fails.
				Directory.Delete(directory, true);
			}
		}
	}
}
