/*
 * Exception raised when a handle bag is used before being initialized.
 */
using System;

namespace TwinCAT.Ads.Internal
{
    [Serializable]
    public class HandleBagNotInitializedException : AdsException
    {
        public HandleBagNotInitializedException() : base("Handle bag not initilized!")
        {
        }
    }
}
