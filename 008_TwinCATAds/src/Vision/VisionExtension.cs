/*
 * Finds TwinCAT Vision image symbols and reads their images over ADS, either once, by polling on a
 * trigger, or through device notifications. A one-time read creates two variable handles on the
 * image instance: one for the size method and one for the image method of the chosen export
 * interface. It reads the size through the first handle, reads the image through the second with
 * buffers sized from that result, and deletes the handles in a finally block. Polling repeats the
 * size and image reads on each trigger tick, creating the handles on the first tick and deleting
 * them when the sequence ends. Notification streams register an ADS device notification on
 * subscribe and decode each matching payload into a ResultBitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Vision;

public static class VisionExtension
{
    /// <summary>
    /// ADS index group that every read and read-write in this class sends, with a variable handle
    /// as the index offset.
    /// </summary>
    private const uint IndexGroupValueByHandle = 0xF005;

    #region Bitmap Enumeration

    /// <summary>
    /// Loads the symbol list from the server asynchronously and keeps only Vision images. A failed
    /// load returns an empty read-only list rather than an error result. A session that is not an
    /// IAdsSession throws ArgumentException.
    /// </summary>
    public static async Task<IEnumerable<ISymbol>> GetImageSymbolsAsync(this ISession session, CancellationToken cancel)
    {
        if (session is not IAdsSession adsSession) throw new ArgumentException(nameof(adsSession));

        var result = await adsSession.SymbolServer.GetSymbolsAsync(cancel).ConfigureAwait(false);

        if (result.Succeeded)
        {
            return result.Value.WhereImage();
        }
        return new List<ISymbol>().AsReadOnly();
    }

    /// <summary>
    /// Synchronous counterpart that filters the session's already available Symbols collection
    /// instead of issuing a load request.
    /// </summary>
    public static IEnumerable<ISymbol> GetImageSymbols(this ISession session)
    {
        if (session is not IAdsSession adsSession) throw new ArgumentException(nameof(adsSession));

        return adsSession.SymbolServer.Symbols.WhereImage();
    }

    /// <summary>
    /// Overloads on a connection require its Session to be an IAdsSession and otherwise throw a
    /// plain Exception before delegating to the session overloads.
    /// </summary>
    public static Task<IEnumerable<ISymbol>> GetImageSymbolsAsync(this IConnection connection, CancellationToken cancel)
    {
        if (connection.Session is not IAdsSession adsSession) throw new Exception("Couldn't determine ADS Session!");

        return GetImageSymbolsAsync(adsSession, cancel);
    }

    public static IEnumerable<ISymbol> GetImageSymbols(this IConnection connection)
    {
        if (connection.Session is not IAdsSession adsSession) throw new Exception("Couldn't determine ADS Session!");

        return GetImageSymbols(adsSession);
    }

    /// <summary>
    /// SymbolIterator with recursive set walks nested members as well as top-level symbols, so an
    /// image held inside a structure is found too.
    /// </summary>
    public static IEnumerable<ISymbol> WhereImage(this ICollection<ISymbol> coll)
    {
        var iter = new SymbolIterator(coll, recursive: true);
        var count = iter.Count();

        // Where is deferred, so IsVisionImage runs again each time the returned sequence is
        // enumerated.
        return iter.Where(s => IsVisionImage(s));
    }

    /// <summary>
    /// A symbol qualifies only when its data type's Category attribute contains both category
    /// names, matched case-insensitively. A symbol with no data type, or with no Category
    /// attribute, is rejected. For example, a Category listing only TcVnDisplayableImage yields
    /// false because isBitmapExport stays false.
    /// </summary>
    private static bool IsVisionImage(ISymbol symbol)
    {
        var comparer = StringComparer.OrdinalIgnoreCase;

        bool isDisplayableImage = false;
        bool isBitmapExport = false;

        if (symbol.DataType is IDataType dataType)
        {
            if (dataType.Attributes.TryGetValue("Category", out var categories))
            {
                isDisplayableImage = categories.Contains("TcVnDisplayableImage", comparer);
                isBitmapExport = categories.Contains("TcVnBitmapExportRpcUnlocked", comparer);
            }
        }
        return isDisplayableImage && isBitmapExport;
    }

    #endregion

    #region Bitmap Size

    /// <summary>
    /// Reads the size record for one image through the size handle. For Bmp, the requested
    /// bitmapSize is marshaled into a write buffer and sent with a read-write call. Other formats
    /// use a plain read. The unmarshaled result supplies the BitmapSize and Bytes that the
    /// following image read uses to size its buffers.
    /// </summary>
    private static async Task<ResultBitmapSize> ReadImageSizeAsync(IAdsConnection connection, uint handleGetSize, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        // The buffer length comes from the marshaler for the format, and the same value is the
        // exact response length required below.
        var readBuffer = new byte[ImageSizeMarshaler.ReadSize(format)];
        ResultBitmapSize result;
        ResultRead res;

        if (format == ImageFormat.Bmp)
        {
            var writeBuffer = new byte[ImageSizeMarshaler.WriteSize(format)];
            var writeSize = ImageSizeMarshaler.MarshalWriteData(format, bitmapSize, writeBuffer);

            res = await connection.ReadWriteAsync(IndexGroupValueByHandle, handleGetSize, readBuffer, writeBuffer, cancel).ConfigureAwait(false);
        }
        else
        {
            res = await connection.ReadAsync(IndexGroupValueByHandle, handleGetSize, readBuffer, cancel).ConfigureAwait(false);
        }

        if (res.Succeeded)
        {
            // Any response length other than the expected size, shorter or longer, is reported as
            // DeviceInvalidSize instead of being unmarshaled.
            if (res.ReadBytes !=  ImageSizeMarshaler.ReadSize(format))
            {
                result = ResultBitmapSize.CreateError(AdsErrorCode.DeviceInvalidSize);
            }
            else
            {
                // The returned byte count is not needed here; the parsed size arrives through the
                // out parameter.
                var bytes = ImageSizeMarshaler.UnmarshalReadData(format, readBuffer, out result);
            }
        }
        else
        {
            // A failed ADS call is passed on with its own error code.
            result = ResultBitmapSize.CreateError(res.ErrorCode);
        }
        return result;
    }

    /// <summary>
    /// Synchronous twin of ReadImageSizeAsync. The Try calls report failure through their returned
    /// AdsErrorCode and the read length through an out parameter, and the same exact-length rule
    /// applies.
    /// </summary>
    private static ResultBitmapSize ReadImageSize(IAdsConnection connection, uint handleGetSize, ImageFormat format, Size bitmapSize)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        ResultBitmapSize result;

        var readBuffer = new byte[ImageSizeMarshaler.ReadSize(format)];
        int readBytes = 0;
        AdsErrorCode errorCode;

        if (format == ImageFormat.Bmp)
        {
            var writeBuffer = new byte[ImageSizeMarshaler.WriteSize(format)];
            var writeSize = ImageSizeMarshaler.MarshalWriteData(format, bitmapSize, writeBuffer);

            errorCode = connection.TryReadWrite(IndexGroupValueByHandle, handleGetSize, readBuffer, writeBuffer, out readBytes);
        }
        else
        {
            errorCode = connection.TryRead(IndexGroupValueByHandle, handleGetSize, readBuffer, out readBytes);
        }

        if (errorCode.Succeeded())
        {
            if (readBytes !=  ImageSizeMarshaler.ReadSize(format))
            {
                result = ResultBitmapSize.CreateError(AdsErrorCode.DeviceInvalidSize);
            }
            else
            {
                var bytes = ImageSizeMarshaler.UnmarshalReadData(format, readBuffer, out result);
            }
        }
        else
        {
            result = ResultBitmapSize.CreateError(errorCode);
        }
        return result;
    }

    #endregion

    #region Image

    /// <summary>
    /// Every helper begins with this check. Passing a connection of another type, or one that has
    /// disconnected, throws a plain Exception before any ADS traffic.
    /// </summary>
    private static void EnsureConnection(IConnection connection)
    {
        if (connection is not IAdsConnection adsConnection) throw new Exception("Wrong Connection type!");
        if (!adsConnection.IsConnected) throw new Exception("Not connected exception!");
    }

    /// <summary>
    /// Resolves a symbol to its value symbol and ADS connection. The image check runs first, so a
    /// non-image symbol gets ArgumentException even when it has no usable connection. A symbol that
    /// is not an IValueSymbol leaves con null and reports the connection-type error. The
    /// null-forgiving operator on valSym holds because con can only be non-null when valSym is
    /// non-null.
    /// </summary>
    private static void EnsureVisionImage(ISymbol symbol, out IAdsConnection connection, out IValueSymbol valueSymbol)
    {
        IValueSymbol? valSym = symbol as IValueSymbol;
        IAdsConnection? con = valSym?.Connection as IAdsConnection;

        if (!IsVisionImage(symbol)) throw new ArgumentException("Is not a Vision Image!", nameof(symbol));
        if (con is null) throw new Exception("Wrong Connection type!");
        if (!con.IsConnected) throw new Exception("Not connected exception!");

        valueSymbol = valSym!;
        connection = con;
    }

    /// <summary>
    /// Zero width or height is accepted, so Size.Empty (0 x 0) passes; the overloads without a size
    /// argument depend on this.
    /// </summary>
    private static void EnsureValidBitmapSize(Size bitmapSize)
    {
        if (bitmapSize.Width < 0 || bitmapSize.Height < 0) throw new ArgumentOutOfRangeException(nameof(bitmapSize));
    }

    #region One-Time Image

    #region Overloads

    /// <summary>
    /// One-shot read. Register both handles, read the size, then read the image through the bitmap
    /// handle. The finally block deletes the handles whether the size or image step fails, returns
    /// or throws. When registration fails, the method returns that error and does not reach the
    /// finally block.
    /// </summary>
    public static async Task<ResultBitmap> ReadImageAsync(this ISymbol symbol, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        EnsureVisionImage(symbol, out var connection, out _);
        EnsureValidBitmapSize(bitmapSize);

        // RegisterImageHandlesAsync on the symbol repeats the vision-image and connection checks
        // before building the handle paths.
        var resultHandles = await RegisterImageHandlesAsync(symbol, format, cancel).ConfigureAwait(false);
        if (resultHandles.Succeeded)
        {
            try
            {
                var resultSize = await ReadImageSizeAsync(connection, resultHandles.GetSizeHandle, format, bitmapSize, cancel).ConfigureAwait(false);
                if (resultSize.Succeeded)
                {
                    // The image read receives BitmapSize and Bytes from the size result, not the
                    // caller's bitmapSize, so buffer sizes follow what the device reported.
                    return await ReadImageAsync(connection, resultHandles.GetBitmapHandle, format, resultSize.BitmapSize, resultSize.Bytes, cancel).ConfigureAwait(false);
                }
                else
                {
                    return ResultBitmap.CreateError(resultSize.ErrorCode);
                }
            }
            finally
            {
                // The result of deleting the handles is discarded, so the caller sees only the
                // read outcome.
                await UnregisterImageHandlesAsync(connection, resultHandles, cancel).ConfigureAwait(false);
            }
        }
        else
        {
            return ResultBitmap.CreateError(resultHandles.ErrorCode);
        }
    }

    /// <summary>
    /// Passes Size.Empty as the requested size.
    /// </summary>
    public static async Task<ResultBitmap> ReadImageAsync(this ISymbol symbol, ImageFormat format, CancellationToken cancel)
    {
        return await ReadImageAsync(symbol, format, Size.Empty, cancel);
    }

    /// <summary>
    /// Same flow addressed by instance path. The cast below cannot fail because EnsureConnection
    /// has already checked the type.
    /// </summary>
    public static async Task<ResultBitmap> ReadImageAsync(this IConnection connection, string instancePath, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        var adsConnection = (IAdsConnection)connection;

        var resultHandles = await RegisterImageHandlesAsync(connection, instancePath, format, cancel).ConfigureAwait(false);
        if (resultHandles.Succeeded)
        {
            try
            {
                var resultSize = await ReadImageSizeAsync(adsConnection, resultHandles.GetSizeHandle, format, bitmapSize, cancel).ConfigureAwait(false);
                if (resultSize.Succeeded)
                {
                    return await ReadImageAsync(adsConnection, resultHandles.GetBitmapHandle, format, resultSize.BitmapSize, resultSize.Bytes, cancel).ConfigureAwait(false);
                }
                else
                {
                    return ResultBitmap.CreateError(resultSize.ErrorCode);
                }
            }
            finally
            {
                await UnregisterImageHandlesAsync(adsConnection, resultHandles, cancel).ConfigureAwait(false);
            }
        }
        else
        {
            return ResultBitmap.CreateError(resultHandles.ErrorCode);
        }
    }

    public static async Task<ResultBitmap> ReadImageAsync(this IConnection connection, string instancePath, ImageFormat format, CancellationToken cancel)
    {
        return await ReadImageAsync(connection, instancePath, format, Size.Empty, cancel);
    }

    /// <summary>
    /// Synchronous one-shot read with the same register, size, image, and finally-delete order as
    /// the async version.
    /// </summary>
    public static ResultBitmap ReadImage(this ISymbol symbol, ImageFormat format, Size bitmapSize)
    {
        EnsureVisionImage(symbol, out var connection, out _);
        EnsureValidBitmapSize(bitmapSize);

        var resultHandles = symbol.RegisterImageHandles(format);
        if (resultHandles.Succeeded)
        {
            try
            {
                var resultSize = ReadImageSize(connection, resultHandles.GetSizeHandle, format, bitmapSize);
                if (resultSize.Succeeded)
                {
                    return connection.ReadImage(resultHandles.GetBitmapHandle, format, resultSize.BitmapSize, resultSize.Bytes);
                }
                else
                {
                    return ResultBitmap.CreateError(resultSize.ErrorCode);
                }
            }
            finally
            {
                UnregisterImageHandles(connection, resultHandles);
            }
        }
        else
        {
            return ResultBitmap.CreateError(resultHandles.ErrorCode);
        }
    }

    public static ResultBitmap ReadImage(this ISymbol symbol, ImageFormat format)
    {
        return ReadImage(symbol, format, Size.Empty);
    }

    /// <summary>
    /// Synchronous read by instance path; EnsureConnection guarantees the cast to IAdsConnection.
    /// </summary>
    public static ResultBitmap ReadImage(this IConnection connection, string instancePath, ImageFormat format, Size bitmapSize)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        var adsConnection = (IAdsConnection)connection;

        var resultHandles = RegisterImageHandles(adsConnection, instancePath, format);
        if (resultHandles.Succeeded)
        {
            try
            {
                var resultSize = ReadImageSize(adsConnection, resultHandles.GetSizeHandle, format, bitmapSize);
                if (resultSize.Succeeded)
                {
                    return adsConnection.ReadImage(resultHandles.GetBitmapHandle, format, resultSize.BitmapSize, resultSize.Bytes);
                }
                else
                {
                    return ResultBitmap.CreateError(resultSize.ErrorCode);
                }
            }
            finally
            {
                UnregisterImageHandles(adsConnection, resultHandles);
            }
        }
        else
        {
            return ResultBitmap.CreateError(resultHandles.ErrorCode);
        }
    }

    public static ResultBitmap ReadImage(this IConnection connection, string instancePath, ImageFormat format)
    {
        return ReadImage(connection, instancePath, format, Size.Empty);
    }

    #endregion

    #region Handles

    /// <summary>
    /// Deletes each handle that is non-zero; zero marks a handle that was never created. Both
    /// deletes are attempted, and the returned code is the first failure. For example, if the size
    /// handle's delete fails with code X and the bitmap handle's delete succeeds, X is returned.
    /// </summary>
    private static async Task<ResultAds> UnregisterImageHandlesAsync(IAdsConnection connection, ResultBitmapHandles resultHandles, CancellationToken cancel)
    {
        EnsureConnection(connection);

        AdsErrorCode errorCode = AdsErrorCode.NoError;
        if (resultHandles.GetSizeHandle != 0)
        {
            ResultAds resultReal = default;
            resultReal = await connection.DeleteVariableHandleAsync(resultHandles.GetSizeHandle, cancel);
            errorCode = resultReal.ErrorCode;
        }
        if (resultHandles.GetBitmapHandle != 0)
        {
            ResultAds resultReal = default;
            resultReal = await connection.DeleteVariableHandleAsync(resultHandles.GetBitmapHandle, cancel);
            if (errorCode.Succeeded())
            {
                errorCode = resultReal.ErrorCode;
            }
        }
        return new ResultAds(errorCode);
    }

    /// <summary>
    /// Synchronous delete of the non-zero handles. Here the returned code is from the last delete
    /// performed, so when both handles exist the bitmap handle's result replaces the size handle's
    /// result.
    /// </summary>
    private static ResultAds UnregisterImageHandles(IAdsConnection connection, ResultBitmapHandles resultHandles)
    {
        EnsureConnection(connection);

        var errorCode = AdsErrorCode.NoError;
        if (resultHandles.GetSizeHandle != 0)
        {
            errorCode = connection.TryDeleteVariableHandle(resultHandles.GetSizeHandle);
        }
        if (resultHandles.GetBitmapHandle != 0)
        {
            errorCode = connection.TryDeleteVariableHandle(resultHandles.GetBitmapHandle);
        }
        return new ResultAds(errorCode);
    }

    /// <summary>
    /// Public entry point that resolves the symbol's connection and instance path, then builds the
    /// handles.
    /// </summary>
    public static Task<ResultBitmapHandles> RegisterImageHandlesAsync(this ISymbol symbol, ImageFormat format, CancellationToken cancel)
    {
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);

        return RegisterImageHandlesAsync(connection, valueSymbol.InstancePath, format, cancel);
    }

    /// <summary>
    /// Builds symbol paths of the form instancePath + "#" + interface cast + method name. For an
    /// instance "MAIN.img" in Bmp this gives
    /// "MAIN.img#&lt;&lt;ITcVnBitmapExportRpcUnlocked&gt;&gt;GetBitmapSize" and
    /// "...GetBitmapImageRpcUnlocked". Tiff uses the Tiff interface with GetTiffSize and
    /// GetTiffImageRpcUnlocked. Any other format throws NotImplementedException.
    /// </summary>
    private static async Task<ResultBitmapHandles> RegisterImageHandlesAsync(IConnection connection, string instancePath, ImageFormat format, CancellationToken cancel)
    {
        EnsureConnection(connection);

        var adsConnection = (IAdsConnection)connection;

        uint handleGetSize = 0;
        uint handleGetImage = 0;

        AdsErrorCode errorCode = AdsErrorCode.NoError;

        if (format == ImageFormat.Bmp)
        {
            string itfCast = "<<ITcVnBitmapExportRpcUnlocked>>";

            var resultGetSize = await adsConnection.CreateVariableHandleAsync(instancePath +
                "#" + itfCast +
                "GetBitmapSize", cancel).ConfigureAwait(false);
            errorCode = resultGetSize.ErrorCode;
            handleGetSize = resultGetSize.Handle;

            // The image handle is requested only after the size handle succeeds, so errorCode ends
            // as the first failure encountered.
            if (resultGetSize.Succeeded)
            {
                var resultGetImg = await adsConnection.CreateVariableHandleAsync(instancePath +
                    "#" + itfCast +
                    "GetBitmapImageRpcUnlocked", cancel).ConfigureAwait(false);
                errorCode = resultGetImg.ErrorCode;
                handleGetImage = resultGetImg.Handle;
            }
        }

        else if (format == ImageFormat.Tiff)
        {
            string itfCast = "<<ITcVnTiffExportRpcUnlocked>>";

            var resultGetSize = await adsConnection.CreateVariableHandleAsync(instancePath +
                "#" + itfCast +
                "GetTiffSize", cancel).ConfigureAwait(false);
            errorCode = resultGetSize.ErrorCode;
            handleGetSize = resultGetSize.Handle;

            if (resultGetSize.Succeeded)
            {
                var resultGetImg = await adsConnection.CreateVariableHandleAsync(instancePath +
                    "#" + itfCast +
                    "GetTiffImageRpcUnlocked", cancel).ConfigureAwait(false);
                errorCode = resultGetImg.ErrorCode;
                handleGetImage = resultGetImg.Handle;
            }
        }
        else
        {
            throw new NotImplementedException($"{nameof(ImageFormat)} '{format}' not implemented!");
        }

        ResultBitmapHandles result;
        // On failure both handles are reported as 0, which the unregister helpers treat as nothing
        // to delete.
        if (errorCode.Succeeded())
        {
            result = new ResultBitmapHandles(
                AdsErrorCode.NoError,
                handleGetSize,
                handleGetImage);
        }
        else
        {
            result = new ResultBitmapHandles(
                errorCode,
                0, 0);
        }

        return result;
    }

    /// <summary>
    /// Uses symbol.InstancePath directly once EnsureVisionImage has confirmed the symbol and its
    /// connection.
    /// </summary>
    private static ResultBitmapHandles RegisterImageHandles(this ISymbol symbol, ImageFormat format)
    {
        EnsureVisionImage(symbol, out var connection, out _);
        return RegisterImageHandles(connection, symbol.InstancePath, format);
    }

    /// <summary>
    /// Synchronous twin of RegisterImageHandlesAsync, with the same path strings, the same
    /// image-after-size order, and the same 0/0 result on failure.
    /// </summary>
    private static ResultBitmapHandles RegisterImageHandles(IConnection connection, string instancePath, ImageFormat format)
    {
        EnsureConnection(connection);

        var adsConnection = (IAdsConnection)connection;

        string itfCast;
        ResultBitmapHandles result;

        uint handleGetSize = 0;
        uint handleGetImage = 0;

        var errorCode = AdsErrorCode.NoError;

        if (format == ImageFormat.Bmp)
        {
            itfCast = "<<ITcVnBitmapExportRpcUnlocked>>";

            errorCode = adsConnection.TryCreateVariableHandle(instancePath +
                "#" + itfCast +
                "GetBitmapSize", out handleGetSize);
            if (errorCode.Succeeded())
            {
                errorCode = adsConnection.TryCreateVariableHandle(instancePath +
                    "#" + itfCast +
                    "GetBitmapImageRpcUnlocked", out handleGetImage);
            }
        }
        else if (format == ImageFormat.Tiff)
        {
            itfCast = "<<ITcVnTiffExportRpcUnlocked>>";

            errorCode = adsConnection.TryCreateVariableHandle(instancePath +
                "#" + itfCast +
                "GetTiffSize", out handleGetSize);
            if (errorCode.Succeeded())
            {
                errorCode = adsConnection.TryCreateVariableHandle(instancePath +
                    "#" + itfCast +
                    "GetTiffImageRpcUnlocked", out handleGetImage);
            }
        }
        else
        {
            throw new NotImplementedException($"{nameof(ImageFormat)} '{format}' not implemented!");
        }

        if (errorCode.Succeeded())
        {
            result = new ResultBitmapHandles(
                AdsErrorCode.NoError,
                handleGetSize,
                handleGetImage);
        }
        else
        {
            result = new ResultBitmapHandles(
                errorCode,
                0, 0);
        }

        return result;
    }

    #endregion

    #region Reading

    /// <summary>
    /// Reads the image through the bitmap handle with a read-write call. The write buffer carries
    /// bitmapSize and the byte count from the size read. The read buffer must come back exactly
    /// full, otherwise the call reports DeviceInvalidSize.
    /// </summary>
    private static async Task<ResultBitmap> ReadImageAsync(this IAdsConnection connection, uint handleGetImage, ImageFormat format, Size bitmapSize, long bytes, CancellationToken cancel)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        // The read length depends on the byte count returned by the size call, which is why a size
        // read precedes every image read.
        var readSize = ImageMarshaler.ReadSize(format, bytes);
        var readBuffer = new byte[readSize];

        ResultBitmap result;

        var writeBuffer = new byte[ImageMarshaler.WriteSize(format)];
        var writeSize = ImageMarshaler.MarshalWriteData(format, bitmapSize, bytes, writeBuffer);
        var res = await connection.ReadWriteAsync(IndexGroupValueByHandle, handleGetImage, readBuffer, writeBuffer, cancel).ConfigureAwait(false);

        if (res.Succeeded)
        {
            if (res.ReadBytes != readSize)
            {
                result = ResultBitmap.CreateError(AdsErrorCode.DeviceInvalidSize);
            }
            else
            {
                // Unmarshaling fills result with the decoded bitmap; the returned byte count is
                // not used.
                var readBytes = ImageMarshaler.UnmarshalReadData(format, readBuffer, out result);
            }
        }
        else
        {
           // An ADS failure becomes a failed ResultBitmap rather than an exception.
           result = ResultBitmap.CreateError(res.ErrorCode);
        }
        return result;
    }

    /// <summary>
    /// Synchronous twin of the image read, using TryReadWrite and the same exact-length check.
    /// </summary>
    private static ResultBitmap ReadImage(this IAdsConnection connection, uint handleGetImage, ImageFormat format, Size bitmapSize, long bytes)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        ResultBitmap result;

        var readSize = ImageMarshaler.ReadSize(format, bytes);
        var readBuffer = new byte[readSize];

        var writeBuffer = new byte[ImageMarshaler.WriteSize(format)];
        var writeSize = ImageMarshaler.MarshalWriteData(format, bitmapSize, bytes, writeBuffer);

        int readBytes = 0;
        var errorCode = connection.TryReadWrite(IndexGroupValueByHandle, handleGetImage, readBuffer, writeBuffer, out readBytes);
        if (errorCode.Succeeded())
        {
            if (readBytes !=  readSize)
            {
                result = ResultBitmap.CreateError(AdsErrorCode.DeviceInvalidSize);
            }
            else
            {
                var resultReadBytes = ImageMarshaler.UnmarshalReadData(format, readBuffer, out result);
            }
        }
        else
        {
            result = ResultBitmap.CreateError(errorCode);
        }

        return result;
    }

    #endregion

    #endregion

    #region Image Notifications

    /// <summary>
    /// Registers an ADS device notification whose symbol path calls the image method with marshaled
    /// arguments. The notification delivers that call's output, addressed with "#GetTimestamp".
    /// </summary>
    private static ResultHandle RegisterImageNotifications(this ISymbol symbol, ImageFormat format, Size bitmapSize, uint maxSize, NotificationSettings settings)
    {
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);
        EnsureValidBitmapSize(bitmapSize);

        return RegisterImageNotifications(connection, valueSymbol.InstancePath, format, bitmapSize, maxSize, settings);
    }

    private static ResultHandle RegisterImageNotifications(IConnection connection, string instancePath, ImageFormat format, Size bitmapSize, uint maxSize, NotificationSettings settings)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        var adsConnection = (IAdsConnection)connection;

        // The argument string is built from the caller's maxSize before the 256-byte increase, so
        // the method receives maxSize while the notification length is maxSize + 256. For example,
        // maxSize 1,000,000 gives arguments built on 1,000,000 and a notification length of
        // 1,000,256.
        var readSizeArgs = NotificationMarshaler.CreateGetImageArgs(format, bitmapSize, maxSize);
        maxSize += 256;

        uint handle = 0;
        AdsErrorCode errorCode;

        // Only Bmp selects the bitmap notification interface; every other format, not just Tiff,
        // takes the Tiff path. Handle registration instead throws for unknown formats.
        if (format == ImageFormat.Bmp)
        {
            errorCode = adsConnection.TryAddDeviceNotification(instancePath +
                "#<<ITcVnBitmapExportNotification>>" +
                "GetBitmapImageRpcUnlocked(" + readSizeArgs + ")" +
                "#GetTimestamp", (int)maxSize, settings, null, out handle);
        }
        else
        {
            errorCode = adsConnection.TryAddDeviceNotification(instancePath +
                "#<<ITcVnTiffExportNotification>>" +
                "GetTiffImageRpcUnlocked(" + readSizeArgs + ")" +
                "#GetTimestamp", (int)maxSize, settings, null, out handle);
        }

        // The handle is returned together with the error code, and callers check Failed before
        // relying on it.
        return new ResultHandle(errorCode, handle);
    }

    private static Task<ResultHandle> RegisterImageNotificationsAsync(ISymbol symbol, ImageFormat format, Size bitmapSize, uint maxSize, NotificationSettings settings, CancellationToken cancel)
    {
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);
        EnsureValidBitmapSize(bitmapSize);

        return RegisterImageNotificationsAsync(connection, valueSymbol.InstancePath, format, bitmapSize, maxSize, settings, cancel);
    }

    /// <summary>
    /// Asynchronous twin, with the same argument string, the same 256-byte increase and the same
    /// Bmp-or-else path choice.
    /// </summary>
    private static async Task<ResultHandle> RegisterImageNotificationsAsync(IConnection connection, string instancePath, ImageFormat format, Size bitmapSize, uint maxSize, NotificationSettings settings, CancellationToken cancel)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        var adsConnection = (IAdsConnection)connection;

        var readSizeArgs = NotificationMarshaler.CreateGetImageArgs(format, bitmapSize, maxSize);
        maxSize += 256;

        ResultHandle result;

        if (format == ImageFormat.Bmp)
        {
            result = await adsConnection.AddDeviceNotificationAsync(instancePath +
                "#<<ITcVnBitmapExportNotification>>" +
                "GetBitmapImageRpcUnlocked(" + readSizeArgs + ")" +
                "#GetTimestamp", (int)maxSize, settings, null, cancel).ConfigureAwait(false);
        }
        else
        {
            result = await adsConnection.AddDeviceNotificationAsync(instancePath +
                "#<<ITcVnTiffExportNotification>>" +
                "GetTiffImageRpcUnlocked(" + readSizeArgs + ")" +
                "#GetTimestamp", (int)maxSize, settings, null, cancel).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Deletes a device notification by handle after the same type and connected checks that
    /// EnsureConnection performs.
    /// </summary>
    public static Task<ResultAds> UnregisterImageNotificationsAsync(IConnection connection, uint handle, CancellationToken cancel)
    {
        if (connection is not IAdsConnection adsConnection) throw new Exception("Wrong Connection type!");
        if (!adsConnection.IsConnected) throw new Exception("Not connected exception!");

        return adsConnection.DeleteDeviceNotificationAsync(handle, cancel);
    }

    public static ResultAds UnregisterImageNotifications(IConnection connection, uint handle)
    {
        if (connection is not IAdsConnection adsConnection) throw new Exception("Wrong Connection type!");
        if (!adsConnection.IsConnected) throw new Exception("Not connected exception!");

        // The Try call's code is wrapped in a ResultAds so both variants return the same shape.
        return new ResultAds(adsConnection.TryDeleteDeviceNotification(handle));
    }

    #region Polling

    #region Overloads

    /// <summary>
    /// Interval emits its first tick only after one pollingRate, so StartWith(-1) adds an immediate
    /// tick. With a 500 ms rate, polls run at 0, 500, 1000 ms and so on. Tick values are mapped to
    /// Unit because only timing matters.
    /// </summary>
    public static IObservable<ResultBitmap> PollImageAsync(this ISymbol symbol, TimeSpan pollingRate, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        return symbol.PollImageAsync(Observable.Interval(pollingRate).StartWith(-1).Select(e => Unit.Default),
            format, bitmapSize, cancel);
    }

    public static IObservable<ResultBitmap> PollImageAsync(this ISymbol symbol, TimeSpan pollingRate, ImageFormat format, CancellationToken cancel)
    {
        return symbol.PollImageAsync(Observable.Interval(pollingRate).StartWith(-1).Select(e => Unit.Default),
            format, Size.Empty, cancel);
    }

    public static IObservable<ResultBitmap> PollImageAsync(IConnection connection, string instancePath, TimeSpan pollingRate, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        return PollImageAsync(connection, instancePath, Observable.Interval(pollingRate).StartWith(-1).Select(e => Unit.Default),
            format, bitmapSize, cancel);
    }

    public static IObservable<ResultBitmap> PollImageAsync(IConnection connection, string instancePath, TimeSpan pollingRate, ImageFormat format, CancellationToken cancel)
    {
        return PollImageAsync(connection, instancePath, Observable.Interval(pollingRate).StartWith(-1).Select(e => Unit.Default),
            format, Size.Empty, cancel);
    }

    public static IObservable<ResultBitmap> PollImage(this ISymbol symbol, TimeSpan pollingRate, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        return symbol.PollImage(Observable.Interval(pollingRate).StartWith(-1).Select(e => Unit.Default),
            format, bitmapSize, cancel);
    }

    public static IObservable<ResultBitmap> PollImage(this ISymbol symbol, TimeSpan pollingRate, ImageFormat format, CancellationToken cancel)
    {
        return symbol.PollImage(Observable.Interval(pollingRate).StartWith(-1).Select(e => Unit.Default),
            format, Size.Empty, cancel);
    }

    public static IObservable<ResultBitmap> PollImage(IConnection connection, string instancePath, TimeSpan pollingRate, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        return PollImage(connection, instancePath, Observable.Interval(pollingRate).StartWith(-1).Select(e => Unit.Default),
            format, bitmapSize, cancel);
    }

    public static IObservable<ResultBitmap> PollImage(IConnection connection, string instancePath, TimeSpan pollingRate, ImageFormat format, CancellationToken cancel)
    {
        return PollImage(connection, instancePath, Observable.Interval(pollingRate).StartWith(-1).Select(e => Unit.Default),
            format, Size.Empty, cancel);
    }

    /// <summary>
    /// Validates the symbol and size once when the sequence is created, not per subscription, then
    /// delegates to the instance-path version.
    /// </summary>
    public static IObservable<ResultBitmap> PollImageAsync(this ISymbol symbol, IObservable<Unit> trigger, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);
        EnsureValidBitmapSize(bitmapSize);

        return PollImageAsync(connection, valueSymbol.InstancePath, trigger,
            format, bitmapSize, cancel);
    }

    /// <summary>
    /// No size check is needed because Size.Empty is always passed.
    /// </summary>
    public static IObservable<ResultBitmap> PollImageAsync(this ISymbol symbol, IObservable<Unit> trigger, ImageFormat format, CancellationToken cancel)
    {
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);

        return PollImageAsync(connection, valueSymbol.InstancePath, trigger,
            format, Size.Empty, cancel);
    }

    /// <summary>
    /// resultHandles lives in the closure of this call, so every subscription to the returned
    /// sequence shares it. Handles are created on the first tick and reused on later ticks, while
    /// the size is read again on every tick.
    /// </summary>
    public static IObservable<ResultBitmap> PollImageAsync(IConnection connection, string instancePath, IObservable<Unit> trigger, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        var adsConnection = (IAdsConnection)connection;

        ResultBitmapHandles? resultHandles = null;
        ResultBitmapSize? resultSize = null;

        // Failure to get handles or a size throws, which the SelectMany turns into OnError; that
        // ends the sequence and runs Finally. The registration and size calls use the outer cancel
        // token, while the image read uses the per-subscription token c from SelectMany.
        async Task<ResultBitmap> onNext(Unit u, CancellationToken c)
        {
            if (resultHandles == null)
            {
                resultHandles = await RegisterImageHandlesAsync(connection, instancePath, format, cancel).ConfigureAwait(false);
                // A failed registration still leaves resultHandles set, with both handles 0, so
                // Finally calls the unregister helper, which skips zero handles.
                if (resultHandles.Failed) throw new Exception("Couldn't get handles");
            }

            resultSize = await ReadImageSizeAsync(adsConnection, resultHandles.GetSizeHandle, format, bitmapSize, cancel).ConfigureAwait(false);
            if (resultSize.Failed) throw new Exception("Couldn't get Bitmap size!");

            // Errors from the image read itself come back as failed ResultBitmap elements rather
            // than exceptions, so the sequence keeps running after them.
            return await ReadImageAsync(adsConnection, resultHandles.GetBitmapHandle, format, resultSize.BitmapSize, resultSize.Bytes, c).ConfigureAwait(false);
        }

        // The Finally callback is synchronous, so this async void helper starts the handle deletes
        // and does not wait for them to finish.
        async void Finally()
        {
            if (resultHandles is not null)
            {
                var resultUnregister = await UnregisterImageHandlesAsync(adsConnection, resultHandles, cancel).ConfigureAwait(false);
            }
        }

        // SelectMany with a task does not wait for one read before starting the next, so a read
        // slower than the trigger interval can overlap the next one and results may arrive out of
        // tick order.
        return trigger.SelectMany(onNext)
            .Finally(Finally);
    }

    public static IObservable<ResultBitmap> PollImageAsync(IConnection connection, string instancePath, IObservable<Unit> trigger, ImageFormat format, CancellationToken cancel)
    {
        return PollImageAsync(connection, instancePath, trigger,
            format, Size.Empty, cancel);
    }

    /// <summary>
    /// Here the size is validated before the symbol, so an invalid size throws
    /// ArgumentOutOfRangeException even for a non-image symbol.
    /// </summary>
    public static IObservable<ResultBitmap> PollImage(this ISymbol symbol, IObservable<Unit> trigger, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        EnsureValidBitmapSize(bitmapSize);
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);

        return PollImage(connection, valueSymbol.InstancePath, trigger,
            format, bitmapSize, cancel);
    }

    public static IObservable<ResultBitmap> PollImage(this ISymbol symbol, IObservable<Unit> trigger, ImageFormat format, CancellationToken cancel)
    {
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);

        return PollImage(connection, valueSymbol.InstancePath, trigger,
            format, Size.Empty, cancel);
    }

    /// <summary>
    /// Synchronous polling. Select runs onNext on the thread that delivers the tick and blocks it
    /// until both reads finish, so for a trigger that follows the Rx rules the reads do not
    /// overlap.
    /// </summary>
    public static IObservable<ResultBitmap> PollImage(IConnection connection, string instancePath, IObservable<Unit> trigger, ImageFormat format, Size bitmapSize, CancellationToken cancel)
    {
        EnsureConnection(connection);
        EnsureValidBitmapSize(bitmapSize);

        var adsConnection = (IAdsConnection)connection;

        ResultBitmapHandles? resultHandles = null;
        ResultBitmapSize? resultSize = null;

        // Uses the same lazy handle creation as the async version: handles are made on the first
        // tick and the size and image are read on every tick.
        ResultBitmap onNext(Unit u, CancellationToken c)
        {
            if (resultHandles == null)
            {
                resultHandles = RegisterImageHandles(connection, instancePath, format);
                if (resultHandles.Failed) throw new Exception("Couldn't get handles");
            }

            resultSize = ReadImageSize(adsConnection, resultHandles.GetSizeHandle, format, bitmapSize);
            if (resultSize.Failed) throw new Exception("Couldn't get Bitmap size!");

            return ReadImage(adsConnection, resultHandles.GetBitmapHandle, format, resultSize.BitmapSize, resultSize.Bytes);
        }

        // Runs when the sequence completes, fails or is disposed, and deletes whichever handles
        // were created.
        void Finally()
        {
            if (resultHandles is not null)
            {
                var resultUnregister = UnregisterImageHandles(adsConnection, resultHandles);
            }
        }

        return trigger.Select(u => onNext(u, cancel))
            .Finally(Finally);
    }

    public static IObservable<ResultBitmap> PollImage(IConnection connection, string instancePath, IObservable<Unit> trigger, ImageFormat format, CancellationToken cancel)
    {
        return PollImage(connection, instancePath, trigger,
            format, Size.Empty, cancel);
    }

    #endregion

    #endregion

    #region Notifications

    #region Overloads

    /// <summary>
    /// Validates the symbol and delegates with its connection and instance path.
    /// </summary>
    public static IObservable<ResultBitmap> WhenImageNotification(this ISymbol symbol, ImageFormat format, Size bitmapSize, uint maxSize, NotificationSettings settings)
    {
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);

        return connection.WhenImageNotification(valueSymbol.InstancePath, format, bitmapSize, maxSize, settings);
    }

    #endregion

    /// <summary>
    /// Each subscription calls addHandler, which attaches to the connection-wide AdsNotification
    /// event and then registers the device notification. Disposing calls removeHandler, which
    /// deletes the notification and detaches. resultHandle is shared in the closure of this call.
    /// The cast throws InvalidCastException for a non-ADS connection.
    /// </summary>
    public static IObservable<ResultBitmap> WhenImageNotification(this IConnection connection, string instancePath, ImageFormat format, Size bitmapSize, uint maxSize, NotificationSettings settings)
    {
        var adsConnection = (IAdsConnection)connection;

        var lockBuffer = new Object();
        var scheduler = new EventLoopScheduler();
        ResultHandle? resultHandle = null;

        // The event handler is attached before registration so that notifications arriving right
        // after the device notification is created reach the handler.
        Action<EventHandler<AdsNotificationEventArgs>> addHandler = h =>
        {
            adsConnection.AdsNotification += h;
            resultHandle = RegisterImageNotifications(adsConnection, instancePath, format, bitmapSize, maxSize, settings);
            // A failed registration throws out of Subscribe.
            if (resultHandle.Failed) throw new Exception("Couldn't register Notification!");
        };

        Action<EventHandler<AdsNotificationEventArgs>> removeHandler = h =>
        {
            scheduler.Dispose();

            // resultHandle is still null only if registration never produced a result, and then
            // there is no device notification to delete.
            if (resultHandle != null)
            {
                UnregisterImageNotifications(adsConnection, resultHandle.Handle);
            }
            adsConnection.AdsNotification -= h;
        };

        return Observable.FromEventPattern<EventHandler<AdsNotificationEventArgs>, AdsNotificationEventArgs>(addHandler, removeHandler)
            .Where(ev => resultHandle?.Handle == ev.EventArgs.Handle)
            .Select(ev =>
            {
                var memory = ev.EventArgs.Data;
                // Decodes the notification payload directly into a ResultBitmap using the image
                // marshaler; the consumed byte count is ignored.
                int bytes = ImageMarshaler.UnmarshalReadData(format, memory, out var result);

                return result;
            });
    }

    #region Overloads

    /// <summary>
    /// Validates the symbol, then subscribes by instance path.
    /// </summary>
    public static IObservable<ResultBitmap> WhenImageNotificationAsync(this ISymbol symbol, ImageFormat format, Size bitmapSize, uint maxSize, NotificationSettings settings, CancellationToken cancel)
    {
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);

        return connection.WhenImageNotificationAsync(valueSymbol.InstancePath, format, bitmapSize, maxSize, settings, cancel);
    }

    public static IObservable<ResultBitmap> WhenImageNotificationAsync(this ISymbol symbol, ImageFormat format, uint maxSize, NotificationSettings settings, CancellationToken cancel)
    {
        EnsureVisionImage(symbol, out var connection, out var valueSymbol);

        return connection.WhenImageNotificationAsync(valueSymbol.InstancePath, format, Size.Empty, maxSize, settings, cancel);
    }

    #endregion

    /// <summary>
    /// The add and remove lambdas are async and assigned to Action, so they run as async void.
    /// Subscribe returns once the handler is attached and registration has started. resultHandle is
    /// stored when registration completes, and until then the Where filter drops every event.
    /// </summary>
    public static IObservable<ResultBitmap> WhenImageNotificationAsync(this IConnection connection, string instancePath, ImageFormat format, Size bitmapSize, uint maxSize, NotificationSettings settings, CancellationToken cancel)
    {
        var adsConnection = (IAdsConnection)connection;

        var lockBuffer = new Object();
        var scheduler = new EventLoopScheduler();
        ResultHandle? resultHandle = null;

        Action<EventHandler<AdsNotificationEventArgs>> addHandler = async h =>
        {
            adsConnection.AdsNotification += h;
            resultHandle = await RegisterImageNotificationsAsync(adsConnection, instancePath, format, bitmapSize, maxSize, settings, cancel).ConfigureAwait(false);
            if (resultHandle.Failed) throw new Exception("Couldn't register Notification!");
        };

        // Deletes the device notification asynchronously and detaches the handler only after that
        // delete completes, so matching events can still arrive in the meantime.
        Action<EventHandler<AdsNotificationEventArgs>> removeHandler = async h =>
        {
            scheduler.Dispose();

            if (resultHandle != null)
            {
                await UnregisterImageNotificationsAsync(adsConnection, resultHandle.Handle, cancel).ConfigureAwait(false);
            }
            adsConnection.AdsNotification -= h;
        };

        return Observable.FromEventPattern<EventHandler<AdsNotificationEventArgs>, AdsNotificationEventArgs>(addHandler, removeHandler)
            .Where(ev => resultHandle?.Handle == ev.EventArgs.Handle)
            .Select(ev =>
            {
                var memory = ev.EventArgs.Data;
                int bytes = ImageMarshaler.UnmarshalReadData(format, memory, out var result);

                return result;
            });
    }

    /// <summary>
    /// Passes Size.Empty as the requested image size.
    /// </summary>
    public static IObservable<ResultBitmap> WhenImageNotificationAsync(this IConnection connection, string instancePath, ImageFormat format, uint maxSize, NotificationSettings settings, CancellationToken cancel)
    {
        return connection.WhenImageNotificationAsync(instancePath, format, Size.Empty, maxSize, settings, cancel);
    }

    #endregion
    #endregion
    #endregion
}
