/*
 * Runs a console import of data into a time-series database. It builds a DataImport from the
 * command-line arguments, hooks all four of its events to console output, and starts the import
 * with a CancellationTokenSource. Meanwhile standard input is watched, and an 'x' or 'X' keystroke
 * cancels the import. After the watcher returns, the import gets up to ten seconds to finish, the
 * handlers are detached, and the import's ExitCode becomes the process exit code.
 */
namespace TwinCAT.Analytics.StorageProvider.DataImport;

using System;
using System.Threading;
using System.Threading.Tasks;



///
/// The entry point for tool-import of data form file to timeseries database.
/// 

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        Console.WriteLine("TwinCAT Analytics Storage Provider ImportTool");

        // Declared outside the try so that finally and the final return can use it; the early
        // return of -1 ensures it is assigned past this block.
        DataImport Import;
        try
        {
            // Creating new import-object with arguments
            Import = new DataImport(ReadArguments(args));

            // Register events to get information about creating database process
            Import.ProgressChanged += Import_ProgressChanged;
            Import.StatusChanged += Import_StatusChanged;
            Import.ErrorOccured += Import_ErrorOccured;
            Import.MessageReceived += Import_MessageReceived;
        }
        catch (Exception)
        {
            Console.WriteLine("MainError: Failed to create DataImport instance");
            return -1;
        }

        // Start receives the whole source and the input watcher gets its token, so cancelling this
        // source also ends the watcher's loop.
        var mainCts = new CancellationTokenSource();

        try
        {
            var ImportTask = Import.Start(mainCts);

            // Cancel(true) is called only when 'x' was read; if the watcher ends because the token
            // was cancelled, it returns false.
            if (await CheckForCancelation(mainCts.Token))
            {
                Import.Cancel(true);
            }

            // If the import has not finished within 10 seconds, this throws TimeoutException. The
            // catch below reports it as an Error status.
            await ImportTask.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            Console.WriteLine("MainError: " + ex.Message);
            Console.WriteLine($"Status: {DataImportStatus.Error}|Main Exception");
        }
        finally
        {
            Import.ProgressChanged -= Import_ProgressChanged;
            Import.StatusChanged -= Import_StatusChanged;
            Import.ErrorOccured -= Import_ErrorOccured;
            Import.MessageReceived -= Import_MessageReceived;
        }

        Console.WriteLine("End");
        // This line is also reached after a caught exception, so the exit code is whatever the
        // import reports at that point.
        return Import.ExitCode;

    }

    /// <summary>
    /// Reads standard input one character at a time and yields true only when an 'x' or 'X' is
    /// read. Any other character is ignored and reading continues. A read of zero characters waits
    /// one second before retrying. Exceptions, including cancellation of the token, are swallowed
    /// and yield false.
    /// </summary>
    static Task<bool> CheckForCancelation(CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            bool cancelReceived = false;

            try
            {            
                var buffer = new Memory<char>(new char[1]);                      
                do
                {
                    var readed = await Console.In.ReadAsync(buffer, ct);
                    if (ct.IsCancellationRequested)
                        break;

                    // The buffer always holds one character, so this check only ever tests readed.
                    if (readed > 0 && buffer.Length > 0)
                    {
                        cancelReceived = (buffer.Span[0] == 'x' || buffer.Span[0] == 'X');
                    }
                    else
                    {                      
                        await Task.Delay(1000, ct);                          
                    }
                }
                while (!cancelReceived && !ct.IsCancellationRequested);
            }
            catch { }

            return cancelReceived;
        });
    }

    /// <summary>
    /// An exception thrown by FromArguments reaches the catch in Main, which makes the tool return
    /// -1.
    /// </summary>
    private static DataImportSettings ReadArguments(string[] args)
    {
        var settings = new DataImportSettings();
        settings.FromArguments(args);
        return settings;
    }

    #region event handler

    private static void Import_MessageReceived(object sender, DataImportMessageEventArgs e)
    {
        Console.WriteLine(e.ToString());
    }

    private static void Import_ErrorOccured(object sender, DataImportErrorEventArgs e)
    {
        Console.WriteLine(e.ToString());
    }

    private static void Import_StatusChanged(object sender, DataImportStatusEventArgs e)
    {
        Console.WriteLine(e.ToString());
    }

    private static void Import_ProgressChanged(object sender, DataImportProgressEventArgs e)
    {
        Console.WriteLine(e.ToString());
    }

    #endregion
}
