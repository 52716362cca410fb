/*
 * Wraps a device opened through Windows Portable Devices in a PTP session where each operation is
 * a command of the driver's MTP extension, sent as a property bag through SendCommand. Operations
 * without data take one round trip. Reads and writes open a transfer, move the data under the
 * transfer context the driver returns, then send EndDataTransfer from a finally block, and its
 * results carry the PTP response code. Transport failures raise WpdException, whether SendCommand
 * fails or the results report a failure. A PTP code other than OK only shows in PtpResponse.
 */
using System.Runtime.InteropServices;

namespace Quabetro.Hardware.Services.Nikon;

/// <summary>Réponse d’un boîtier à une opération PTP, avec les données de sa phase de lecture.</summary>
internal sealed record PtpResponse(ushort Code, byte[] Data)
{
    /// <summary>
    /// Only the PTP OK code counts as success; every other code is left for the caller to read.
    /// </summary>
    public bool Ok => Code == Ptp.RC_OK;
}

/// <summary>
/// Une session PTP sur un boîtier ouvert par WPD : chaque opération part en commande de l’extension MTP du pilote.
/// Le code de réponse PTP est rendu tel quel ; seul un échec du transport lève <see cref="WpdException"/>.
/// </summary>
internal sealed class WpdPtpDevice : IDisposable
{
    private static readonly Guid MtpExt = new("4D545058-1A2E-4106-A357-771E0819FC56");
    private static readonly Guid Common = new("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
    private static readonly Guid Client = new("204D9F0C-2292-4080-9F42-40664E70F859");

    private const uint ExecuteWithoutData = 12;
    private const uint ExecuteWithDataToRead = 13;
    private const uint ExecuteWithDataToWrite = 14;
    private const uint ReadData = 15;
    private const uint WriteData = 16;
    private const uint EndDataTransfer = 17;

    /// <summary>
    /// Property keys of the command bag: the Common ones name the command category, id and result,
    /// and the MtpExt ones the PTP operation, parameters, response, transfer context and data
    /// fields.
    /// </summary>
    private static PROPERTYKEY CommandCategory = new(Common, 1001);
    private static PROPERTYKEY CommandId = new(Common, 1002);
    private static PROPERTYKEY CommandResult = new(Common, 1003);
    private static PROPERTYKEY OperationCode = new(MtpExt, 1001);
    private static PROPERTYKEY OperationParams = new(MtpExt, 1002);
    private static PROPERTYKEY ResponseCode = new(MtpExt, 1003);
    private static PROPERTYKEY TransferContext = new(MtpExt, 1006);
    private static PROPERTYKEY TotalDataSize = new(MtpExt, 1007);
    private static PROPERTYKEY BytesToRead = new(MtpExt, 1008);
    private static PROPERTYKEY BytesToWrite = new(MtpExt, 1010);
    private static PROPERTYKEY TransferData = new(MtpExt, 1012);

    /// <summary>
    /// Each ReadData command asks for at most 256 × 1024 = 262 144 bytes.
    /// </summary>
    private const int ChunkBytes = 256 * 1024;

    private readonly IPortableDevice _device;

    private WpdPtpDevice(IPortableDevice device) => _device = device;

    public static WpdPtpDevice Open(string pnpId)
    {
        var device = WpdClsid.Create<IPortableDevice>(WpdClsid.PortableDeviceFTM);
        var client = NewValues();
        var name = new PROPERTYKEY(Client, 2);
        var major = new PROPERTYKEY(Client, 3);
        // The client name and major version go to Open as the client information.
        client.SetStringValue(ref name, "Quabetro");
        client.SetUnsignedIntegerValue(ref major, 1);
        Check(device.Open(pnpId, client), "ouverture du boîtier");
        return new WpdPtpDevice(device);
    }

    /// <summary>
    /// The response code is read from the results of this same command, and the data is empty.
    /// </summary>
    public PtpResponse Execute(ushort op, params uint[] p)
    {
        var results = Send(Command(ExecuteWithoutData, op, p), "commande 0x" + op.ToString("X4"));
        return new PtpResponse(Response(results), []);
    }

    public PtpResponse ExecuteRead(ushort op, params uint[] p)
    {
        var step = "lecture 0x" + op.ToString("X4");
        var begun = Send(Command(ExecuteWithDataToRead, op, p), step);
        // The context ties the following ReadData and EndDataTransfer commands to this operation.
        Check(begun.GetStringValue(ref TransferContext, out var context), step);
        begun.GetUnsignedLargeIntegerValue(ref TotalDataSize, out var total);
        var data = new MemoryStream();
        IPortableDeviceValues ended;
        try
        {
            while ((ulong)data.Length < total)
            {
                // A total of 600 KiB is read as 256, then 256, then 88 KiB.
                var chunk = (uint)Math.Min(ChunkBytes, total - (ulong)data.Length);
                var read = Transfer(ReadData, context);
                read.SetUnsignedIntegerValue(ref BytesToRead, chunk);
                read.SetBufferValue(ref TransferData, new byte[chunk], chunk);
                var answer = Send(read, step);
                Check(answer.GetBufferValue(ref TransferData, out var buffer, out var length), step);
                var bytes = new byte[length];
                // The driver's buffer is copied into a managed array and then freed.
                Marshal.Copy(buffer, bytes, 0, (int)length);
                Marshal.FreeCoTaskMem(buffer);
                // A chunk of zero bytes ends the loop even if total is not reached, so the data
                // can come back shorter than announced.
                if (length == 0) break;
                data.Write(bytes);
            }
        }
        finally
        {
            // EndDataTransfer goes out in finally so the transfer is closed even when a chunk
            // fails; its results carry the response code.
            ended = Send(Transfer(EndDataTransfer, context), step);
        }
        return new PtpResponse(Response(ended), data.ToArray());
    }

    public PtpResponse ExecuteWrite(ushort op, byte[] data, params uint[] p)
    {
        var step = "écriture 0x" + op.ToString("X4");
        var command = Command(ExecuteWithDataToWrite, op, p);
        // The full size is announced with the command, then all the bytes go in one WriteData
        // command.
        command.SetUnsignedLargeIntegerValue(ref TotalDataSize, (ulong)data.Length);
        var begun = Send(command, step);
        Check(begun.GetStringValue(ref TransferContext, out var context), step);
        IPortableDeviceValues ended;
        try
        {
            var write = Transfer(WriteData, context);
            write.SetUnsignedIntegerValue(ref BytesToWrite, (uint)data.Length);
            write.SetBufferValue(ref TransferData, data, (uint)data.Length);
            Send(write, step);
        }
        finally
        {
            ended = Send(Transfer(EndDataTransfer, context), step);
        }
        return new PtpResponse(Response(ended), []);
    }

    private static IPortableDeviceValues NewValues() =>
        WpdClsid.Create<IPortableDeviceValues>(WpdClsid.PortableDeviceValues);

    private static IPortableDeviceValues Command(uint id, ushort op, uint[] p)
    {
        var command = Transfer(id, null);
        command.SetUnsignedIntegerValue(ref OperationCode, op);
        var parameters = WpdClsid.Create<IPortableDevicePropVariantCollection>(WpdClsid.PortableDevicePropVariantCollection);
        foreach (var value in p)
        {
            var variant = PROPVARIANT.FromUInt(value);
            parameters.Add(ref variant);
        }
        command.SetIPortableDevicePropVariantCollectionValue(ref OperationParams, parameters);
        return command;
    }

    /// <summary>Une commande de l’extension MTP, avec le contexte du transfert qu’elle poursuit.</summary>
    private static IPortableDeviceValues Transfer(uint id, string? context)
    {
        var command = NewValues();
        var category = MtpExt;
        command.SetGuidValue(ref CommandCategory, ref category);
        command.SetUnsignedIntegerValue(ref CommandId, id);
        if (context is not null) command.SetStringValue(ref TransferContext, context);
        return command;
    }

    /// <summary>Envoie la commande ; l’échec de l’envoi ou celui que le pilote rapporte lève <see cref="WpdException"/>.</summary>
    private IPortableDeviceValues Send(IPortableDeviceValues command, string step)
    {
        Check(_device.SendCommand(0, command, out var results), step);
        // A driver error stored in the results also raises; if that value cannot be read, it
        // counts as success (0).
        Check(results.GetErrorValue(ref CommandResult, out var hr) < 0 ? 0 : hr, step);
        return results;
    }

    private static ushort Response(IPortableDeviceValues results)
    {
        // The 32-bit response value is cut to the 16-bit PTP code.
        Check(results.GetUnsignedIntegerValue(ref ResponseCode, out var code), "réponse du boîtier");
        return (ushort)code;
    }

    private static void Check(int hr, string step)
    {
        if (hr < 0) throw new WpdException(step, hr);
    }

    public void Dispose()
    {
        _device.Close();
        // Close comes first; the COM reference is then released at once when the object is a
        // runtime callable wrapper.
        if (Marshal.IsComObject(_device)) Marshal.ReleaseComObject(_device);
    }
}
