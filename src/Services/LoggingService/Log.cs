/*
 * Static entry point for logging in this project. Each call resolves ILoggingService or
 * IPerformanceLoggingService through FenvazaServices at that moment, then prefixes the message
 * with the service folder name taken from the caller's source path.
 */
using Fenvaza.Bruker.Services.PerformanceLoggingService;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Fenvaza.Bruker.Services.LoggingService
{
	/// <summary>
	/// Provides an <see cref="ILoggingService"/> given the <see cref="IBrukerService"/> is used in this project rather than the <see cref="IApplicationProcess"/>.
	/// </summary>
	internal static class Log
	{
		private static ILoggingService LoggingService => FenvazaServices.Get<ILoggingService>();
		private static IPerformanceLoggingService PerformanceLoggingService => FenvazaServices.Get<IPerformanceLoggingService>();
		/// <summary>
		/// The lazy group stops at the first "Service" after "\Services\"; for example,
		/// ...\Services\ImageCreationService\ImageCreationService.cs yields "ImageCreationService".
		/// </summary>
		private static string regexServicenamePattern = @"^.*\\Services\\(.+?Service).*$"; //matches for example 'Fenvaza.Bruker\Services\LoggingService'

		/// <summary>
		/// The compiler fills sourceFilePath with the calling file's path at build time, so callers
		/// pass only the message.
		/// </summary>
		public static void Info(string logMessage, string originator = null, [CallerFilePath] string sourceFilePath = "")
		{
			logMessage = addServicename(logMessage, sourceFilePath);
			LoggingService.LogInfo(logMessage, originator);
		}

		private static string addServicename(string logMessage, string sourceFilePath)
		{
			// A path that does not match, such as one using forward slashes, leaves the message
			// unprefixed; a match gives "[ImageCreationService] message".
			if (Regex.IsMatch(sourceFilePath, regexServicenamePattern))
			{
				logMessage = $"[{Regex.Match(sourceFilePath, regexServicenamePattern).Groups[1]}] {logMessage}";
			}
			return logMessage;
		}

		public static void Warn(string logMessage, System.Exception exception = null, string originator = null, [CallerFilePath] string sourceFilePath = "")
		{
			logMessage = addServicename(logMessage, sourceFilePath);
			LoggingService.LogWarning(logMessage, exception, originator);
		}

		public static void Error(string logMessage, System.Exception exception = null, string originator = null, [CallerFilePath] string sourceFilePath = "")
		{
			logMessage = addServicename(logMessage, sourceFilePath);
			LoggingService.LogError(logMessage, exception, originator);
		}

		public static PerformanceLog Performance(string logMessage, [CallerFilePath] string sourceFilePath = "")
		{
			logMessage = addServicename(logMessage, sourceFilePath);
			return PerformanceLoggingService.Log(logMessage);
		}
	}
}
