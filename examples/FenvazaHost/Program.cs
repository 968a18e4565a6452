/*
 * Runs a console host for the Fenvaza model. It creates the model with a console logger and waits
 * for its health check. It then creates a dataset in the workspace folder and applies the
 * Name=value arguments to the dataset's parameters by reflection. Next it starts batch
 * acquisition, acquires the one tile image if CanAcquire allows it, and prints each channel's
 * image paths. The finally block disposes the model on every path after it is constructed. Exit
 * codes are 2 for too few arguments and 1 for any caught exception; otherwise it is 0 or 1,
 * depending on CanAcquire as read after the batch is stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Fenvaza.Bruker.FenvazaModel.DatasetModel.ResultsModel;
using Fenvaza.Interface.ApplicationLogger;
using Fenvaza.Interface.Dataset.Parameters;
using Fenvaza.Interface.HealthCheck;

namespace FenvazaHost
{
    /// <summary>
    /// Plays the host application's part: loads the plug-in, creates a dataset in a workspace, sets its
    /// parameters from Name=value arguments, connects, acquires one tile image and prints the results.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: FenvazaHost.exe WORKSPACE TILE.tif [Name=value ...]");
                return 2;
            }

            var fenvaza = new Fenvaza.Bruker.FenvazaModel.Fenvaza(new ConsoleLogger());
            try
            {
                // Polls at most 100 times, 100 ms apart (about 10 s), and carries on even if the
                // model never becomes Healthy; the status is only printed.
                for (var i = 0; i < 100 && fenvaza.HealthCheck.Status != HealthStatus.Healthy; i++)
                {
                    Thread.Sleep(100);
                }
                Console.WriteLine($"Health: {fenvaza.HealthCheck.Status} ({fenvaza.HealthCheck.Hint})");

                var dataset = fenvaza.CreateDataset(Path.GetFullPath(args[0]));
                // Everything after the workspace and tile path is a parameter setting; a malformed
                // or unknown one throws ArgumentException, which the catch below turns into exit
                // code 1.
                foreach (var argument in args.Skip(2))
                {
                    SetParameter(dataset.Parameters, argument);
                }
                Console.WriteLine($"Dataset {dataset.Id} created; parameters valid: {dataset.Parameters.IsValid}");

                // The handler is subscribed before the batch starts, so descriptions reported from
                // then on are printed.
                dataset.AcquisitionReporter.DescriptionChanged += (s, e) => Console.WriteLine("  " + dataset.AcquisitionReporter.Description);
                dataset.StartBatchAcquisition();
                Console.WriteLine($"CanAcquire: {dataset.CanAcquire} {dataset.CanAcquireHint}");
                if (dataset.CanAcquire)
                {
                    dataset.Acquire(new AcquisitionParameters { InputImageFiles = new List<string> { Path.GetFullPath(args[1]) } });
                    // Iterating the channel metadata rather than the image results makes a channel
                    // without images print an empty list.
                    foreach (var channel in dataset.Results.ChannelMetadaByChannelId.Values)
                    {
                        var images = dataset.Results.ImageResultsByChannelId.TryGetValue(channel.Id, out var results) ? results : Enumerable.Empty<Fenvaza.Interface.Dataset.Results.IImageResult>();
                        Console.WriteLine($"Channel {channel.Name}: {string.Join(", ", images.Select(r => r.ImagePath))}");
                    }
                }
                dataset.StopBatchAcquisition();
                return dataset.CanAcquire ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("Acquisition failed: " + e.Message);
                return 1;
            }
            finally
            {
                fenvaza.Dispose();
            }
        }

        /// <summary>
        /// Splits only at the first '=', so "Name=a=b" gives the value "a=b". The name must match a
        /// public property of the runtime type exactly, case included. An IElements parameter takes
        /// a comma-separated list with each item trimmed. Any other parameter gets its Value
        /// property set: a Guid is parsed, and other types are converted with the invariant
        /// culture, so "0.5" means one half in any locale.
        /// </summary>
        private static void SetParameter(IDataSetParameters parameters, string argument)
        {
            var parts = argument.Split(new[] { '=' }, 2);
            if (parts.Length < 2) throw new ArgumentException("Expected Name=value, not " + argument);
            var parameter = parameters.GetType().GetProperty(parts[0])?.GetValue(parameters)
                ?? throw new ArgumentException("Unknown dataset parameter " + parts[0]);
            if (parameter is IElements elements)
            {
                elements.SetElements(parts[1].Split(',').Select(e => e.Trim()).ToList());
                return;
            }
            var value = parameter.GetType().GetProperty("Value");
            value.SetValue(parameter, value.PropertyType == typeof(Guid)
                ? Guid.Parse(parts[1])
                : Convert.ChangeType(parts[1], value.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Ignores the originator. Warnings show only the exception's message, errors the whole
        /// exception text, and performance entries show whole milliseconds.
        /// </summary>
        private class ConsoleLogger : IApplicationLogger
        {
            public void LogInfo(string message, string originator) => Console.WriteLine($"[info] {message}");

            public void LogWarn(string message, Exception exception, string originator) => Console.WriteLine($"[warn] {message} {exception?.Message}");

            public void LogError(string message, Exception exception, string originator) => Console.WriteLine($"[error] {message} {exception}");

            public void LogPerformance(string message, TimeSpan elapsed, string originator) => Console.WriteLine($"[perf] {message}: {elapsed.TotalMilliseconds:F0} ms");
        }
    }
}
