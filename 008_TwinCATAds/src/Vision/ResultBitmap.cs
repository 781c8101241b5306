/*
 * Carries the result of a bitmap read: the ADS error code passed to the base type, the raw pixel
 * bytes and the image dimensions.
 */
using System;
using System.Drawing;
using TwinCAT.Ads;

namespace TwinCAT.Ads.Vision
{
    public class ResultBitmap : ResultAds
    {

        public ResultBitmap(AdsErrorCode errorCode, ReadOnlyMemory<byte>? bitmap, Size bitmapSize) : base(errorCode)
        {
            this.Data = bitmap;
            this.BitmapSize = bitmapSize;
        }
        public ReadOnlyMemory<byte>? Data { get; }
        public Size BitmapSize { get; }

        /// <summary>
        /// Error results hold a null Data and Size.Empty, so check Data for null before reading
        /// pixels.
        /// </summary>
        public static ResultBitmap CreateError(AdsErrorCode errorCode) => new(errorCode, null, Size.Empty);
    }
}
