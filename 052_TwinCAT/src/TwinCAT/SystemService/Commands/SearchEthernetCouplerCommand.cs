/*
 * Broadcasts an upload-configuration request through the local ADS system service and collects the
 * replies into a CouplerInfoCollection. execAsync registers a cyclic device notification and
 * writes the serialized broadcast to that handle. It then waits about half a second while
 * ethernetUploadHandler parses each notification and adds a CouplerInfo. A static flag allows only
 * one search at a time, and the finally block deletes the notification and clears the flag. Result
 * is replaced with a new empty collection at each start, so it should be read after execution
 * completes.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Ads.Native;
using TwinCAT.Core;

namespace TwinCAT.SystemService.Commands;

public class SearchEthernetCouplerCommand : AsyncCommand
{
    private CouplerInfoCollection result;

    private static bool s_isRunning;

    public SearchEthernetCouplerCommand(CommandContext context) : base("SearchEthernetCoupler", context)
    {
    }

    /// <summary>
    /// Failures inside the search are caught and turned into false. The "already running"
    /// ErrorException is thrown before that try block, so it reaches the caller.
    /// </summary>
    protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
    {
        await execAsync(progress, cancel);
        return IsSucceeded;
    }

    public CouplerInfoCollection Result
    {
        get { return result;  }
    }

    private async Task execAsync(IProgressProvider progress, CancellationToken cancel)
    {
        // The flag is checked and set under the lock. A second run started while one is active
        // throws before result or the client are touched.
        lock(this)
        {
            if (s_isRunning)
                throw new ErrorException(nameof(SearchEthernetCouplerCommand) + " already running!");
            s_isRunning = true;
        }
        // The handle stays 0 if registration fails, and the finally block then skips deleting it.
        uint notificationHandle = 0;
        result = new CouplerInfoCollection();
        // The client is disposed only after the finally block, so the notification is deleted
        // while the connection is still open.
        using (AdsClient client = new AdsClient())
        {
            byte[] udpBuffer = new byte[4096];
            try
            {
                var systemService = AmsAddressType.LocalSystemService;
                // The handler is attached before connecting and registering, so replies that
                // arrive right after the broadcast are still seen.
                client.AdsNotification += ethernetUploadHandler;
                client.Connect(systemService.NetId, systemService.Port);

                // register device notification
                ResultHandle hReq = await client.AddDeviceNotificationAsync(
                    140u,
                    0,
                    udpBuffer.Length,
                    new NotificationSettings(AdsTransMode.Cyclic, 0, 0),
                    null, cancel).ConfigureAwait(false);
                hReq.ThrowOnError();
                notificationHandle = hReq.Handle;

                await Task.Delay(5).ConfigureAwait(false);

                // The request goes to the IP broadcast address and carries five tab requests.
                EthernetUploadBroadcast outBroadcast = new EthernetUploadBroadcast
                {
                    outAddr = new sockaddr_in(IPAddress.Broadcast, 48847),
                    cmd = UdpFwLoaderFlags.co_nUdpCommandUploadCfg,
                    tabs = new EthernetUploadBroadcastTab[5]
                };
                outBroadcast.tabs[0] = new EthernetUploadBroadcastTab(0, 0, 4);
                outBroadcast.tabs[1] = new EthernetUploadBroadcastTab(0, 0xF5, 3);
                outBroadcast.tabs[2] = new EthernetUploadBroadcastTab(1, 0, 100);
                outBroadcast.tabs[3] = new EthernetUploadBroadcastTab(9, 0, 256);
                outBroadcast.tabs[4] = new EthernetUploadBroadcastTab(100, 4, 10);

                // The buffer is sized from GetNativeDataSize, and only the size bytes that
                // Serialize reports are written.
                byte[] rawdata = new byte[outBroadcast.GetNativeDataSize()];
                int size = outBroadcast.Serialize(rawdata);

                await client.WriteAsync(140u, notificationHandle, rawdata.AsMemory(0, size), cancel)
                    .ConfigureAwait(false);

                // Twenty 25 ms delays give a listening window of about 500 ms. Progress runs 0, 5,
                // … 95 and does not reach 100 here.
                for (int i = 0; i < 20; i++)
                {
                    if (progress != null)
                        progress.ProgressPercentage = i * 5.0;

                    await Task.Delay(25).ConfigureAwait(false);
                }
                SetSucceeded(true);

            }
            catch(Exception)
            {
                // Any exception marks the command as failed. Couplers already added to result stay
                // there.
                SetSucceeded(false);
            }
            finally
            {
                // The delete uses CancellationToken.None so cleanup still runs after cancellation.
                // Its errors are ignored, so the running flag is always cleared.
                try
                {
                    if (notificationHandle != 0)
                        await client.DeleteDeviceNotificationAsync(notificationHandle, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
                lock (this)
                {
                    s_isRunning = false;
                }
            }
        }
    }

    /// <summary>
    /// Throws ErrorException when the incoming data is longer than the current destination array.
    /// Otherwise it copies the length and offset and replaces the destination array reference with
    /// tab.data instead of copying the elements.
    /// </summary>
    private void fillArr(EthernetUploadBroadcastTab tab, ref ushort destN, ref ushort destO, ref ushort[] destArr)
    {
        if (tab.data.GetLength(0) > destArr.GetLength(0))
            throw new ErrorException("NotProcessed Error");

        destN = tab.dataLength;
        destO = tab.offset;
        destArr = tab.data;
    }

    /// <summary>
    /// Dispatches a tab by its number. Tab 0 goes to the first slot when the offset is zero and to
    /// the second otherwise, and tab numbers other than 0, 1, 9 and 100 are ignored.
    /// </summary>
    private void fillTab(EthernetUploadInfo info, EthernetUploadBroadcastTab tab)
    {
        switch (tab.tab)
        {
            case 0:
                if (tab.offset == 0)
                {
                    fillArr(tab, ref info.nT0_1, ref info.oT0_1, ref info.arrT0_1);
                }
                else
                {
                    fillArr(tab, ref info.nT0_2, ref info.oT0_2, ref info.arrT0_2);
                }
                break;

            case 1:
                fillArr(tab, ref info.nT1, ref info.oT1, ref info.arrT1);
                break;

            case 9:
                fillArr(tab, ref info.nT9, ref info.oT9, ref info.arrT9);
                break;

            case 100:
                fillArr(tab, ref info.nT100, ref info.oT100, ref info.arrT100);
                break;
        }
    }

    /// <summary>
    /// Any parse or fill exception is swallowed, which drops that notification without affecting
    /// the search. Additions to result take the same lock as the running flag.
    /// </summary>
    private void ethernetUploadHandler(object sender, AdsNotificationEventArgs e)
    {
        try
        {

            EthernetUploadBroadcast bc = new EthernetUploadBroadcast(e.Data.Span);
            EthernetUploadInfo info = new EthernetUploadInfo();

            // Only replies to the upload-configuration command fill the info. Any other packet
            // is ignored.
            if (bc.cmd == (UdpFwLoaderFlags.co_nUdpCommandResponseFlag | UdpFwLoaderFlags.co_nUdpCommandUploadCfg))
            {
                // The coupler's IP address comes from the reply's outAddr field.
                info.ipAddr = bc.outAddr.IPAddress;

                foreach (EthernetUploadBroadcastTab tab in bc.tabs)
                {
                    fillTab(info, tab);
                }

                lock (this)
                {
                    result.Add(new CouplerInfo(bc));
                }
            }
        }
        catch (Exception)
        {
        }

    }
}
