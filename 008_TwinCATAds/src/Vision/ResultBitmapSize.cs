/*
 * Reports a bitmap's dimensions and its byte count together with the ADS error code passed to the
 * base type.
 */
using System.Drawing;
using TwinCAT.Ads;

namespace TwinCAT.Ads.Vision
{
    public class ResultBitmapSize : ResultAds
    {

        public ResultBitmapSize(AdsErrorCode errorCode, Size bitmapSize, long bytes) : base(errorCode)
        {
            this.BitmapSize = bitmapSize;
            this.Bytes = bytes;
        }
        /// <summary>
        /// Use this form when no dimensions are known; BitmapSize becomes Size.Empty and only the
        /// byte count is kept.
        /// </summary>
        public ResultBitmapSize(AdsErrorCode errorCode, long bytes) : this(errorCode, Size.Empty, bytes)
        {
        }
        public Size BitmapSize { get; }
        public long Bytes { get; }
        public static ResultBitmapSize CreateError(AdsErrorCode errorCode)
        {
            // An error result reports zero bytes and, through the two-argument constructor, an
            // empty size.
            return new ResultBitmapSize(errorCode, 0L);
        }
    }
}
