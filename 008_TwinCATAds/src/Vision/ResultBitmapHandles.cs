/*
 * Holds an ADS error code together with two uint handles, one for the bitmap size and one for the
 * bitmap bytes, stored exactly as given.
 */
using TwinCAT.Ads;

namespace TwinCAT.Ads.Vision
{
    public class ResultBitmapHandles : ResultAds
    {
        public uint GetSizeHandle { get; }
        public uint GetBitmapHandle { get; }

        public ResultBitmapHandles(AdsErrorCode errorCode, uint getSizeHandle, uint getBitmapHandle) : base(errorCode)
        {
            this.GetSizeHandle = getSizeHandle;
            this.GetBitmapHandle = getBitmapHandle;
        }
    }
}
