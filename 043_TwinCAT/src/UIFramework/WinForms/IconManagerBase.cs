namespace TwinCAT.Utilities.UI
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using TwinCAT.PlugInFramework;

    /// <summary>
    /// Base of a plug-in's icon manager: a singleton plug-in that builds image lists from the bitmaps embedded in the
    /// plug-in's assembly (manifest resource names) and adds overlay blocks to them.
    /// </summary>
    public abstract class IconManagerBase<T> : SingletonPlugIn<T> where T : IconManagerBase<T>, new()
    {
        /// <summary>The small image list, built by <see cref="SmallImageList"/> on first read.</summary>
        protected ImageList sImageList;

        private Icon _productIcon;

        protected IconManagerBase(string name, Guid guid, Version version)
            : base(name, guid, version)
        {
        }

        /// <summary>Gets the small (16x16) images of the plug-in.</summary>
        public abstract ImageList SmallImageList { get; }

        /// <summary>Gets the icon of the product, shown by the plug-in's forms.</summary>
        public virtual Icon ProductIcon
        {
            get { return _productIcon ?? (_productIcon = (Icon)SystemIcons.Application.Clone()); }
        }

        /// <summary>Loads the bitmap embedded under <paramref name="resourceName"/> in the plug-in's assembly.</summary>
        protected Image LoadBitmapFromMetadata(string resourceName)
        {
            using (Stream stream = typeof(T).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Embedded bitmap not found", resourceName);
                }
                return new Bitmap(stream);
            }
        }

        /// <summary>
        /// Builds an image list of the embedded bitmaps in the given order (the indices of the list); the count of these base
        /// images is kept with the list for <see cref="AddOverlays"/>.
        /// </summary>
        protected ImageList LoadImageListFromMetadata(string[] resourceNames, Color transparentColor, ColorDepth depth, Size size)
        {
            ImageList list = new ImageList();
            list.ColorDepth = depth;
            list.ImageSize = size;
            list.TransparentColor = transparentColor;
            foreach (string name in resourceNames)
            {
                list.Images.Add(LoadBitmapFromMetadata(name));
            }
            list.Tag = resourceNames.Length;
            return list;
        }

        /// <summary>
        /// Appends one block to <paramref name="list"/>: each base image with <paramref name="overlay"/> drawn over it, so
        /// that base index i shows with the overlay at i + (block number) * base count.
        /// </summary>
        protected void AddOverlays(ImageList list, Image overlay)
        {
            int baseCount = list.Tag is int count ? count : list.Images.Count;
            for (int i = 0; i < baseCount; i++)
            {
                Bitmap combined = new Bitmap(list.ImageSize.Width, list.ImageSize.Height);
                using (Graphics g = Graphics.FromImage(combined))
                {
                    g.DrawImage(list.Images[i], 0, 0, combined.Width, combined.Height);
                    g.DrawImage(overlay, 0, 0, combined.Width, combined.Height);
                }
                list.Images.Add(combined);
            }
        }
    }
}
