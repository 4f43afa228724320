using CybeLor.AppSuite;
using System;

namespace CybeLor.AppSuite.Example
{
	/// <summary>
	/// Plain application.
	/// </summary>
	class PlainApplication : AppSuiteApplication
	{ }


	/// <summary>
	/// Proprietary application, which prepares the native helper when it is created.
	/// </summary>
	class MyProprietaryApplication : ProprietaryAppSuiteApplication
	{ }


	static class Program
	{
		static void Main()
		{
			Console.WriteLine(new PlainApplication().IsProprietary());
			Console.WriteLine(new MyProprietaryApplication().IsProprietary());
			// keep running as an application would while the helper is prepared on a pool thread
			Console.ReadLine();
		}
	}
}
