using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads
{

    /// <summary>
    /// Provides methods for error handling. It simplifies the implementation of (repeated) error handling in ADS device realtime applications.
    /// </summary>
    public static class CommunicationRetry
    {
        /// <summary>
        ///  Retries an ADS-related operation a limited number of times. This is a utility method for the implementation
        ///  of repeated error handling in ADS device client applications.
        /// </summary>
        /// <param name="maxTries">Maximum number of tries.</param>
        /// <param name="retryWhen">An action that can be executed if the <paramref name="adsFunction" /> has returned an error.
        /// For instance return ADS port status after AmsRouter is down.</param>
        /// <param name="adsFunction">Function accessing the ADS device.</param>
        /// <returns>
        /// Returns an error code.
        /// </returns>
        public static async Task<ResultAds> RetryOnFaultAsync(Func<Task<ResultAds>> adsFunction, int maxTries, Func<Task> retryWhen)
        {
            // With maxTries of zero or less, adsFunction never runs and ResultAds.Empty is
            // returned.
            ResultAds result = ResultAds.Empty;
            for (int n = 0; n < maxTries; n++)
            {
                result = await adsFunction().ConfigureAwait(false);
                // The first NoError ends the loop. Otherwise the last failure is returned.
                if (result.ErrorCode == AdsErrorCode.NoError) break;
                // Runs after every failed try, including the last. With maxTries 3 and three
                // failures it runs three times.
                if (retryWhen != null) await retryWhen().ConfigureAwait(false);
            }
            return result;
        }

        /// <summary>
        /// Read Handler
        /// </summary>
        /// <param name="readFunction">Read Function</param>
        /// <param name="maxTries">Maximal tries.</param>
        /// <param name="invalidSizeHandler">Invalid size handler.</param>
        /// <param name="retryOnAllErrors">Retry on all errors.</param>
        /// <param name="cancel">Cancellation</param>
        /// <returns>Result</returns>
        public static async Task<ResultRead> RetryOnInvalidBlockSizeAsync(Func<CancellationToken,Task<ResultRead>> readFunction,
            int maxTries, Action invalidSizeHandler, bool retryOnAllErrors, CancellationToken cancel)
        {
            // The loop always runs at least once, so this value is always replaced.
            ResultRead result = new ResultRead(AdsErrorCode.NoError,0,0);
            bool retry;
            do
            {
                result =  await readFunction(cancel).ConfigureAwait(false);

                bool isInvalidSize = result.ErrorCode == AdsErrorCode.DeviceInvalidSize;
                bool nextError = result.ErrorCode != AdsErrorCode.NoError;
                // A positive maxTries caps the number of reads. With 3, at most three reads
                // happen, and the third result is returned as it is, even if it reports invalid
                // size. Zero or negative means no limit.
                if (maxTries > 0)
                {
                    --maxTries;
                    if (maxTries == 0) break;
                }

                // The handler must enlarge the buffer the read function uses. With no limit, the
                // loop repeats for as long as the device reports invalid size.
                if (isInvalidSize) invalidSizeHandler();

                // & binds tighter than ||. Invalid size always retries, other errors retry only
                // with retryOnAllErrors, and NoError ends the loop.
                retry = isInvalidSize|| retryOnAllErrors & nextError;

            } while (retry);

            return result;
        }


        /// <summary>
        /// Read Handler
        /// </summary>
        /// <param name="readFunction">Read Function</param>
        /// <param name="maxTries">Maximal tries.</param>
        /// <param name="invalidSizeHandler">Invalid size handler.</param>
        /// <param name="retryOnAllErrors">Retry on all errors.</param>
        /// <returns>Result</returns>
        public static ResultRead RetryOnInvalidBlockSize(Func<ResultRead> readFunction,
            int maxTries, Action invalidSizeHandler, bool retryOnAllErrors)
        {
            // Same rules as the async variant: a positive maxTries caps the reads, and zero or
            // less means no limit.
            ResultRead result = new ResultRead(AdsErrorCode.NoError, 0, 0);
            bool retry;
            do
            {
                result = readFunction();

                bool isInvalidSize = result.ErrorCode == AdsErrorCode.DeviceInvalidSize;
                bool nextError = result.ErrorCode != AdsErrorCode.NoError;
                if (maxTries > 0)
                {
                    --maxTries;
                    if (maxTries == 0) break;
                }

                if (isInvalidSize) invalidSizeHandler();

                retry = isInvalidSize || retryOnAllErrors & nextError;

            } while (retry);

            return result;
        }


        /// <summary>
        /// Blockwise read async method.
        /// </summary>
        /// <param name="readHandlerAsync">Read handler async.</param>
        /// <param name="endConditionPredicate">The end condition predicate.</param>
        /// <param name="blockSize">Size of the block.</param>
        /// <param name="processDataHandler">The process data handler.</param>
        /// <param name="cancel">The cancel.</param>
        /// <returns>ResultRead</returns>
        public static async Task<ResultRead> BlockwiseReadAsync(Func<Memory<byte>,CancellationToken,Task<ResultRead>> readHandlerAsync, 
            Func<bool> endConditionPredicate, int blockSize, Func<ReadOnlyMemory<byte>, AdsErrorCode> processDataHandler, 
            CancellationToken cancel)
        {
            // One buffer is reused for every block. Each slice passed to processDataHandler is
            // overwritten by the next read, so it must be copied to be kept.
            byte[] bytes = new byte[blockSize];
            ResultRead result; 
            // The end condition is checked after each processed block, so at least one read always
            // happens.
            do 
            {
                result = await readHandlerAsync(bytes, cancel).ConfigureAwait(false);
                // A failed read ends the loop and is returned. Blocks handled before it stay
                // processed.
                if (!result.Succeeded) break;
                // A ReadBytes larger than blockSize makes AsMemory throw
                // ArgumentOutOfRangeException.
                processDataHandler(bytes.AsMemory(0, result.ReadBytes));

            } while (!endConditionPredicate());
            return result;
        }

        /// <summary>
        /// Blockwise read method.
        /// </summary>
        /// <param name="readHandler">Read handler.</param>
        /// <param name="endConditionPredicate">The end condition predicate.</param>
        /// <param name="blockSize">Size of the block.</param>
        /// <param name="processDataHandler">The process data handler.</param>
        /// <returns>ResultRead</returns>
        public static ResultRead BlockwiseRead(Func<Memory<byte>,ResultRead> readHandler, 
            Func<bool> endConditionPredicate, int blockSize, Func<ReadOnlyMemory<byte>, AdsErrorCode> processDataHandler)
        {
            ResultRead result;
            // Same reuse rule as the async variant: the slice is valid only until the next read.
            byte[] bytes = new byte[blockSize];
            do
            {
                result = readHandler(bytes);
                if (!result.Succeeded) break;
                processDataHandler(bytes.AsMemory(0, result.ReadBytes));
            } while (!endConditionPredicate());
            return result;
        }


        /// <summary>
        /// Blockwise read resize async.
        /// </summary>
        /// <param name="readHandlerAsync">Read handler async.</param>
        /// <param name="endConditionPredicate">The end condition predicate.</param>
        /// <param name="initialBlockSize">Size of the initial block.</param>
        /// <param name="processDataHandler">The process data handler.</param>
        /// <param name="cancel">The cancel.</param>
        /// <returns>ResultRead</returns>
        public static async Task<ResultRead> BlockwiseReadResizeAsync(Func<Memory<byte>, CancellationToken, Task<ResultRead>> readHandlerAsync,
            Func<bool> endConditionPredicate, int initialBlockSize,
            Func<ReadOnlyMemory<byte>, AdsErrorCode> processDataHandler, CancellationToken cancel)
        {
            // The size doubles on each DeviceInvalidSize and stays grown for later blocks, for
            // example 1024, then 2048, then 4096.
            int blockSize = initialBlockSize;
            byte[] buffer = new byte[blockSize];
            ResultRead result; 
            do
            {
                // Both captured variables are shared with the read lambda, so the next try reads
                // into the new buffer. Doubling past 2^30 wraps to a negative size and the
                // allocation throws OverflowException.
                var allocateNewBuffer = new Action(() => 
                { 
                    blockSize *= 2; 
                    buffer = new byte[blockSize]; 
                });
                // -1 means no limit on tries. false means only invalid size is retried, and any
                // other error returns at once.
                result = await CommunicationRetry.RetryOnInvalidBlockSizeAsync(
                    (c)=> { return readHandlerAsync(buffer, c); }, -1, 
                        allocateNewBuffer, false, cancel).ConfigureAwait(false);

                if (!result.Succeeded) break;

                processDataHandler(buffer.AsMemory(0, result.ReadBytes));
               
            } while (!endConditionPredicate());
            return result;
        }


        /// <summary>
        /// Blockwise read resize.
        /// </summary>
        /// <param name="readHandler">Read handler.</param>
        /// <param name="endConditionPredicate">The end condition predicate.</param>
        /// <param name="initialBlockSize">Size of the initial block.</param>
        /// <param name="processDataHandler">The process data handler.</param>
        /// <returns>ResultRead</returns>
        public static ResultRead BlockwiseReadResize(Func<Memory<byte>, ResultRead> readHandler, 
            Func<bool> endConditionPredicate, int initialBlockSize,
            Func<ReadOnlyMemory<byte>, AdsErrorCode> processDataHandler)
        {
            int blockSize = initialBlockSize;
            byte[] buffer = new byte[blockSize];
            ResultRead result;
            do
            {
                // Same doubling as the async variant. The read lambda sees the replaced buffer on
                // the next try.
                var allocateNewBuffer = new Action(() => { blockSize *= 2; buffer = new byte[blockSize]; });
                result = CommunicationRetry.RetryOnInvalidBlockSize(() => { return readHandler(buffer); }, -1,
                        allocateNewBuffer, false);

                if (!result.Succeeded) break;

                processDataHandler(buffer.AsMemory(0, result.ReadBytes));

            } while (!endConditionPredicate());
            return result;
        }
    }
}
