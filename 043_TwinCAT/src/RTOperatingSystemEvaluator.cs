/*
 * Lazily builds a description of the local real-time system and caches it in a static field. The
 * description combines the host OS platform and version with the TwinCAT version read from the
 * local AMS target's fingerprint.
 */
using System;
using TwinCAT.Ads;
using TwinCAT.Utilities;
using TwinCAT.Utilities.Ads;

namespace TwinCAT
{
   public static class RTOperatingSystemEvaluator
   {
      private static RTOperatingSystem s_local;


      public static RTOperatingSystem Local
      {
         get
         {
            if (s_local == null)
            {
               var os = Environment.OSVersion;
               OperatingSystem2 xos = new OperatingSystem2(RTPlatformConverter.ToRTPlatform(os.Platform), os.Version);

               Version twinCATVersion = null;
               AmsNetId localId = AmsNetId.Local;
               // With no usable local NetId, the TwinCAT version stays null.
               if (twinCATVersion == null && localId != null && !localId.IsEmpty)
               {
                  #region version

                  DetailedTargetInfo info = null;

                  if (FingerPrintReader.ReadFingerPrint(localId, out info).Succeeded())
                  {
                     twinCATVersion = info.TargetVersion;
                  }
                  else
                  {
                     // A failed fingerprint read gives version 0.0 instead of null.
                     twinCATVersion = new Version();
                  }

                  #endregion
               }


               s_local = new RTOperatingSystem(xos, twinCATVersion);
            }
            return s_local;
         }
      }
   }


}
