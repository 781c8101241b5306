/*
 * One typed result slot of a callback. Its type name and flags come from JSON, while Response is
 * filled at run time and excluded from serialization. AddResponse turns BMP image values into
 * ImageDataContainer objects, from raw bytes or from Base64 text, and stores other values
 * unchanged.
 */
using System;
using Newtonsoft.Json;

namespace TwinCAT.Measurement.Engine
{
    public class CallbackType
    {
        public CallbackType() { }

        public string Type { get; set; }
        public bool IsDynamic { get; set; }
        public bool IsBinary { get; set; }

        [JsonIgnore]
        public object Response { get; private set; }

        internal void AddResponse(object value)
        {
            // The previous response is disposed before it is replaced, so a caller still holding
            // an old image container must not use it after a new response arrives.
            if (this.Response is IDisposable disposable)
            {
                disposable.Dispose();
            }
            // The value's type must match IsBinary: a byte array for binary slots and a string
            // otherwise, or the cast throws InvalidCastException.
            if (this.Type == "BMP image")
            {
                if (this.IsBinary)
                {
                    this.Response = new ImageDataContainer((byte[])value);
                }
                else
                {
                    this.Response = BitmapFromBase64String((string)value);
                }
            }
            else
            {
                this.Response = value;
            }
        }

        internal void AddErrorResponse(string message)
        {
            this.Response = message;
        }

        private ImageDataContainer BitmapFromBase64String(string img)
        {
            if (string.IsNullOrEmpty(img))
            {
                return null;
            }

            byte[] bytes = Convert.FromBase64String(img);
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            return new ImageDataContainer(bytes);
        }

        public override string ToString()
        {
            return this.ToString(false);
        }

        public string ToString(bool lineFeed)
        {
            string sep = lineFeed ? "\n\t\t\t" : " ";

            return sep + "Type: " + this.Type
                + $"{sep}IsDynamic: {this.IsDynamic}"
                + $"{sep}Response: {this.Response}";
        }
    }
}
