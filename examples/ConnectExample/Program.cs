/*
 * Creates a client at the service URL given as the first argument and waits up to 30 seconds for a
 * pincode. It then reports a group of two transfers, sends three progress rounds 1.5 seconds
 * apart, and ends one transfer as completed and the other as failed. Finally it renames the
 * client, revokes subscribers and waits for the pincode that follows, deletes the transfers and
 * shuts the controller down. Every step goes through the ConnectController singleton, and its
 * status and pincode events are printed to the console.
 */
using FenleNex.Win.SharedDependencies.Connect;
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace ConnectExample
{
    /// <summary>
    /// Reports two file transfers to the Connect service as a Windows program would.
    /// Arguments: the service URL, and optionally a product key.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Gives log4net a console appender, so the warnings that ConnectResources logs are
            // printed.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            var connect = ConnectController.Instance;
            // Starts at zero, so each Wait blocks until a pincode event releases it.
            var pincodes = new SemaphoreSlim(0);
            connect.ConnectionStatusChangedEvent += (status, description) => Console.WriteLine($"Connection status: {status} {description}");
            connect.PincodeChangedEvent += (sender, e) =>
            {
                Console.WriteLine($"Pincode: {connect.Pincode.Code}");
                pincodes.Release();
            };

            // When no second argument is given, an empty product key is sent.
            connect.CreateClient("ConnectExample", "Example PC", Guid.NewGuid(), args.Length > 1 ? args[1] : "", args[0]);
            connect.GetPincode();
            pincodes.Wait(TimeSpan.FromSeconds(30));

            Guid photos = Guid.NewGuid(), report = Guid.NewGuid();
            connect.CreateTransfersGroup(new TransferGroupCreate(new List<TransferCreate>
            {
                new TransferCreate(photos, "photos.zip", TransferStatus.QUEUED),
                new TransferCreate(report, "report.pdf", TransferStatus.QUEUED)
            }));
            for (var uploaded = 25; uploaded < 100; uploaded += 25)
            {
                // Example, uploaded 25: photos reports 25 of 100 at speed 25 with (100 − 25) / 25
                // = 3 left, and report reports 25 / 2 = 12 with (100 − 12) / 12 = 7 left.
                connect.UpdateTransfer(photos, "photos.zip", 100, uploaded, 25, (100 - uploaded) / 25, TransferStatus.TRANSFERRING);
                connect.UpdateTransfer(report, "report.pdf", 100, uploaded / 2, 12, (100 - uploaded / 2) / 12, TransferStatus.TRANSFERRING);
                Thread.Sleep(1500);
            }
            connect.UpdateTransfer(photos, "photos.zip", 100, 100, 0, 0, TransferStatus.COMPLETED);
            connect.UpdateTransfer(report, "report.pdf", 100, 40, 0, 0, TransferStatus.FAILED);
            // Deleting transfers goes ahead of transfer updates, so the end states go out first.
            Thread.Sleep(2000);

            connect.UpdateClient("Example PC (renamed)");
            connect.RevokeAllSubscribersAccess();
            // Revoking also brings a fresh pincode, so this waits for its event.
            pincodes.Wait(TimeSpan.FromSeconds(30));
            connect.DeleteTransfers();
            Thread.Sleep(1500);

            Console.WriteLine($"CancelTransfers: {connect.CancelTransfers()}");
            return 0;
        }
    }
}
