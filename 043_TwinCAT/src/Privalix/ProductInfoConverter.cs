/*
 * Converts between a pair of packed 32-bit product and revision codes and a box-type string made
 * of two letters, four digits and up to two dash-separated segments. Parsing runs tryParse to pick
 * the one anchored pattern that matches, then TryGetProductInfo to pull its letter and digit
 * groups. The InternalProductInfo constructor then packs letters, as offsets from '@', and numbers
 * into bit fields through setProductCode and setRevisionCode. Formatting goes the other way: the
 * low four bits of the product code select the layout, Create unpacks the fields with the same
 * masks, and ToString rebuilds the text. Other vendors and non-positive product codes are shown as
 * hex "P… R…" pairs instead.
 */
namespace TwinCAT.Privalix
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Text.RegularExpressions;
	using TwinCAT;
	using TwinCAT.Utilities;

    /// <summary>
    ///   Conversion from BoxType to ProductInfo and vice versa
    /// </summary>
    public static class ProductInfoConverter
    {
        #region Fields

        private const string EXP_CODE_XXDDD = @"^(?<x1>[a-zA-Z]{2})(?<d1>\d{3})";
        /// <summary>
        /// Each pattern is anchored at both ends and names its letter groups x1..x3 and digit
        /// groups d1..d3, which TryGetProductInfo reads by name; renaming a group leaves that field
        /// at its default without any error.
        /// </summary>
        private const string EXP_CODE_XXDDDD = @"^(?<x1>[a-zA-Z]{2})(?<d1>\d{4})$";
        private const string EXP_CODE_XXDDDD_DDDD = @"^(?<x1>[a-zA-Z]{2})(?<d1>\d{4})-(?<d2>\d{4})$";
        private const string EXP_CODE_XXDDDD_DDDD_DDDD = @"^(?<x1>[a-zA-Z]{2})(?<d1>\d{4})-(?<d2>\d{4})-(?<d3>\d{4})$";
        private const string EXP_CODE_XXDDDD_XDDD = @"^(?<x1>[a-zA-Z]{2})(?<d1>\d{4})-(?<x2>[a-zA-Z]{1})(?<d2>\d{3})$";
        private const string EXP_CODE_XXDDDD_XDDD_DDDD = @"^(?<x1>[a-zA-Z]{2})(?<d1>\d{4})-(?<x2>[a-zA-Z]{1})(?<d2>\d{3})-(?<d3>\d{4})$";
        private const string EXP_CODE_XXDDDD_DDDD_XDDD = @"^(?<x1>[a-zA-Z]{2})(?<d1>\d{4})-(?<d2>\d{4})-(?<x2>[a-zA-Z]{1})(?<d3>\d{3})$";
        private const string EXP_CODE_XXDDDD_XDDD_XDDD = @"^(?<x1>[a-zA-Z]{2})(?<d1>\d{4})-(?<x2>[a-zA-Z]{1})(?<d2>\d{3})-(?<x3>[a-zA-Z]{1})(?<d3>\d{3})$";

        private static Regex REG_XXDDD = new Regex(EXP_CODE_XXDDD, RegexOptions.Compiled);
        /// <summary>
        /// Built once per type load with RegexOptions.Compiled, so every parse reuses the same
        /// instances.
        /// </summary>
        private static Regex REG_XXDDDD = new Regex(EXP_CODE_XXDDDD, RegexOptions.Compiled);
        private static Regex REG_XXDDDD_DDDD = new Regex(EXP_CODE_XXDDDD_DDDD, RegexOptions.Compiled);
        private static Regex REG_XXDDDD_DDDD_DDDD = new Regex(EXP_CODE_XXDDDD_DDDD_DDDD, RegexOptions.Compiled);
        private static Regex REG_XXDDDD_XDDD = new Regex(EXP_CODE_XXDDDD_XDDD, RegexOptions.Compiled);
        private static Regex REG_XXDDDD_XDDD_DDDD = new Regex(EXP_CODE_XXDDDD_XDDD_DDDD, RegexOptions.Compiled);
        private static Regex REG_XXDDDD_DDDD_XDDD = new Regex(EXP_CODE_XXDDDD_DDDD_XDDD, RegexOptions.Compiled);
        private static Regex REG_XXDDDD_XDDD_XDDD = new Regex(EXP_CODE_XXDDDD_XDDD_XDDD, RegexOptions.Compiled);

        /// <summary>
        /// The encoding type lives in the low four bits of a product code; setProductCode writes it
        /// there and Convert reads it back from there.
        /// </summary>
        const uint nMask_ty = 0x0f;
        /// <summary>
        /// Mask names count bits from 1: nMask_5_to_10 (0x3F0) covers zero-based bits 4..9, where
        /// the first letter sits after a shift of 4, and nMask_11_to_16 (0xFC00) covers bits 10..15
        /// for the second letter.
        /// </summary>
        const uint nMask_1_to_6 = 0x3f;
        const uint nMask_1_to_10 = 0x3ff;
        const uint nMask_7_to_16 = 0xFFC0;
        const uint nMask_5_to_10 = 0x3F0;
        const uint nMask_11_to_16 = 0xFC00;
        const uint nMask_1_to_16 = 0xFFFF;
        const uint nMask_17_to_32 = 0xFFFF0000;
        /// <summary>
        /// nMask_17_to_22 is six bits starting at bit 16 and nMask_22_to_32 is ten bits starting at
        /// bit 22, so a letter and a three-digit number share the upper half of a revision code
        /// without overlapping.
        /// </summary>
        const uint nMask_17_to_22 = 0x3F0000;
        const uint nMask_22_to_32 = 0xFFC00000;

        #endregion Fields


        #region Methods

        #region "Private Class ProductInfo"

        /// <summary>
        /// 
        /// </summary>
        private class InternalProductInfo
        {
            /// <summary>
            /// Packed forms; the parsing path fills them from the fields below, and the unpacking
            /// path fills the fields from them.
            /// </summary>
            private uint _productCode;
            private uint _revisionCode;
            private BoxTypeStringEncoding _encoding = BoxTypeStringEncoding.XXDDDD_XDDD_DDDD;
            /// <summary>
            /// c1..c4 hold letters as offsets from nPC_CHAR_START, and d1..d3 hold the numeric
            /// segments in the order they appear in the text.
            /// </summary>
            private ushort c1;
            private ushort c2;
            private ushort c3;
            private ushort c4;
            private ushort d1;
            private ushort d2;
            private ushort d3;
            /// <summary>
            /// The UTF-16 code of '@' read through BitConverter; on a little-endian host this is
            /// 64, so 'A' becomes 1, 'Z' 26 and 'a' 33, all within the six-bit letter masks, and
            /// adding it back restores the original case.
            /// </summary>
            private static ushort nPC_CHAR_START = BitConverter.ToUInt16(System.Text.Encoding.Unicode.GetBytes(new char[] { '@' }), 0);

            /// <summary>
            /// Stores the raw codes only; the letter and number fields stay zero until Create fills
            /// them.
            /// </summary>
            public InternalProductInfo(BoxTypeStringEncoding type, int productCode, int revisionCode)
            {
                this._encoding = type;
                _productCode = (uint)productCode;
                _revisionCode = (uint)revisionCode;
            }
            /// <summary>
            /// Layout: type in bits 0..3, first letter in 4..9, second in 10..15, d1 in 16..31.
            /// Example "AB1234": A=1, B=2, so 0x10 | 0x800 | (1234 &lt;&lt; 16) = 0x04D20810, with
            /// the type OR'ed into the low nibble.
            /// </summary>
            private void setProductCode()
            {
                uint nMask_xxdddd, cx1, cx2, dx1, prod_code;
                nMask_xxdddd = (uint)_encoding & nMask_ty;

                cx1 = (this.c1 & nMask_1_to_6) << 4;
                cx2 = (this.c2 & nMask_1_to_6) << 10;
                // d1 is a ushort, so shifting it by 16 fills exactly the upper half without
                // needing a mask.
                dx1 = (uint)this.d1 << 16;

                prod_code = nMask_xxdddd | (cx1) | (cx2) | dx1;
                _productCode = prod_code;
            }
            /// <summary>
            /// Packs the second and third segments according to _encoding; an encoding not listed
            /// here, such as VARIABLE, leaves _revisionCode unchanged.
            /// </summary>
            private void setRevisionCode()
            {
                switch (_encoding)
                {
                    case BoxTypeStringEncoding.XXDDDD:
                    case BoxTypeStringEncoding.XXDDDD_DDDD:
                    case BoxTypeStringEncoding.XXDDDD_DDDD_DDDD:
                        {
                            // Two plain number segments: d2 fills bits 0..15 and d3 fills bits
                            // 16..31. "AB1234-0005-0010" gives 5 | (10 << 16) = 0x000A0005.
                            uint d2, d3;

                            d2 = this.d2;
                            d3 = (uint)this.d3 << 16;

                            _revisionCode = d2 | d3;
                        }
                        break;
                    case BoxTypeStringEncoding.XXDDDD_XDDD:
                    case BoxTypeStringEncoding.XXDDDD_XDDD_DDDD:
                        {
                            uint c3, d2, d3;

                            // A letter sits in bits 0..5, the three-digit number in bits 6..15
                            // (ten bits, enough for 999) and d3 in the upper half. For
                            // "AB1234-C005": C=3, 5 << 6 = 0x140, so the result is 0x143.
                            c3 = this.c3 & nMask_1_to_6;
                            d2 = (this.d2 & nMask_1_to_10) << 6;
                            d3 = (uint)this.d3 << 16;

                            _revisionCode = c3 | d2 | d3;
                        }
                        break;
                    case BoxTypeStringEncoding.XXDDDD_DDDD_XDDD:
                        {
                            uint d2, c3, d3;

                            // d2 keeps all of bits 0..15, so the letter is moved up to bits 16..21
                            // and the three-digit d3 to bits 22..31.
                            d2 = this.d2;
                            c3 = ((uint)this.c3 << 16) & nMask_17_to_22;
                            d3 = ((uint)this.d3 << 22) & nMask_22_to_32;

                            _revisionCode = d2 | c3 | d3;
                        }
                        break;
                    case BoxTypeStringEncoding.XXDDDD_XDDD_XDDD:
                        {
                            uint c3, d2, c4, d3;

                            // Two letter-number pairs: the first pair uses bits 0..15 as in the
                            // XDDD layout, and the second pair uses bits 16..31 as in the
                            // DDDD_XDDD layout.
                            c3 = this.c3 & nMask_1_to_6;
                            d2 = ((uint)this.d2 << 6) & nMask_7_to_16;
                            c4 = ((uint)this.c4 << 16) & nMask_17_to_22;
                            d3 = ((uint)this.d3 << 22) & nMask_22_to_32;

                            _revisionCode = c3 | d2 | c4 | d3;
                        }
                        break;
                }
            }
            /// <summary>
            /// Parse-side constructor. Parameter c2 is the letter of the second segment and is
            /// stored in field c3; parameter c3 is the letter of the third segment and is stored in
            /// field c4. A null or empty letter becomes byte 0.
            /// </summary>
            internal InternalProductInfo(BoxTypeStringEncoding type, string c1, string c2, string c3, ushort d1, ushort d2, ushort d3)
            {
                // The leading pair must be exactly two characters; anything else raises
                // FormatException before any field is set.
                if (c1.Length != 2)
                    throw new FormatException("c1 string invalid!");

                byte c1_1 = 0, c1_2 = 0, c2_1 = 0, c3_1 = 0;

                // convert c1 string to chars and to integer value
                c1_1 = System.Convert.ToByte(c1[0]);
                c1_2 = System.Convert.ToByte(c1[1]);

                if (c2 != null)
                {
                    if (c2.Length > 0)
                    {
                        // A second-segment letter longer than one character raises
                        // FormatException, while the third-segment check further down raises
                        // ArgumentException instead.
                        if (c2.Length > 1)
                            throw new FormatException("c2 parameter invalid!");
                        c2_1 = System.Convert.ToByte(c2[0]);
                    }
                }
                if (c3 != null)
                {
                    if (c3.Length > 0)
                    {
                        if (c3.Length > 1)
                            throw new ArgumentException("c3 parameter invalid!");
                        c3_1 = System.Convert.ToByte(c3[0]);
                    }
                }
                this._encoding = type;

                // Each branch zeroes the segments its layout does not carry, so arguments such as
                // d2 and d3 passed with XXDDDD never reach the packed codes.
                if (type == BoxTypeStringEncoding.XXDDDD)
                {
                    this.c1 = (ushort)(c1_1 - nPC_CHAR_START);
                    this.c2 = (ushort)(c1_2 - nPC_CHAR_START);
                    this.c3 = 0;
                    this.c4 = 0;
                    this.d1 = d1;
                    this.d2 = 0;
                    this.d3 = 0;
                }
                else if (type == BoxTypeStringEncoding.XXDDDD_DDDD)
                {
                    this.c1 = (ushort)(c1_1 - nPC_CHAR_START);
                    this.c2 = (ushort)(c1_2 - nPC_CHAR_START);
                    this.c3 = 0;
                    this.c4 = 0;
                    this.d1 = d1;
                    this.d2 = d2;
                    this.d3 = 0;
                }
                else if (type == BoxTypeStringEncoding.XXDDDD_DDDD_DDDD)
                {
                    this.c1 = (ushort)(c1_1 - nPC_CHAR_START);
                    this.c2 = (ushort)(c1_2 - nPC_CHAR_START);
                    this.c3 = 0;
                    this.c4 = 0;
                    this.d1 = d1;
                    this.d2 = d2;
                    this.d3 = d3;
                }
                else if (type == BoxTypeStringEncoding.XXDDDD_XDDD)
                {
                    this.c1 = (ushort)(c1_1 - nPC_CHAR_START);
                    this.c2 = (ushort)(c1_2 - nPC_CHAR_START);
                    this.c3 = (ushort)(c2_1 - nPC_CHAR_START);
                    this.c4 = 0;
                    this.d1 = d1;
                    this.d2 = d2;
                    this.d3 = 0;
                }
                else if (type == BoxTypeStringEncoding.XXDDDD_XDDD_DDDD)
                {
                    this.c1 = (ushort)(c1_1 - nPC_CHAR_START);
                    this.c2 = (ushort)(c1_2 - nPC_CHAR_START);
                    this.c3 = (ushort)(c2_1 - nPC_CHAR_START);
                    this.c4 = 0;
                    this.d1 = d1;
                    this.d2 = d2;
                    this.d3 = d3;
                }
                else if (type == BoxTypeStringEncoding.XXDDDD_DDDD_XDDD)
                {
                    this.c1 = (ushort)(c1_1 - nPC_CHAR_START);
                    this.c2 = (ushort)(c1_2 - nPC_CHAR_START);
                    this.c3 = (ushort)(c2_1 - nPC_CHAR_START);
                    this.c4 = 0;
                    this.d1 = d1;
                    this.d2 = d2;
                    this.d3 = d3;
                }
                else if (type == BoxTypeStringEncoding.XXDDDD_XDDD_XDDD)
                {
                    this.c1 = (ushort)(c1_1 - nPC_CHAR_START);
                    this.c2 = (ushort)(c1_2 - nPC_CHAR_START);
                    this.c3 = (ushort)(c2_1 - nPC_CHAR_START);
                    this.c4 = (ushort)(c3_1 - nPC_CHAR_START);
                    this.d1 = d1;
                    this.d2 = d2;
                    this.d3 = d3;
                }
                else if (type == BoxTypeStringEncoding.VARIABLE)
                {
                    this.c1 = 0;
                    this.c2 = 0;
                    this.c3 = 0;
                    this.c4 = 0;
                    this.d1 = 0;
                    this.d2 = 0;
                    this.d3 = 0;
                }

                // Packing must come after the fields are assigned, since both methods read only
                // the fields and _encoding.
                setProductCode();
                setRevisionCode();
            }

            /// <summary>
            /// Sets only the encoding; both codes and all fields keep their zero defaults.
            /// </summary>
            protected InternalProductInfo(BoxTypeStringEncoding type)
            {
                this._encoding = type;
            }

            /// <summary>
            /// Masks out the encoding type bits of the product code
            /// </summary>
            /// <param name="productCode"></param>
            /// <returns></returns>
            public static uint MaskOutType(uint productCode)
            {
                // Clears the encoding nibble, for example 0x04D20813 becomes 0x04D20810, so codes
                // that differ only in layout type compare equal.
                return productCode & 0xffffFFF0; // mask out ty
            }


            /// <summary>
            /// Unpack-side factory, the inverse of setProductCode and setRevisionCode. For an
            /// encoding outside the seven layouts the fields stay zero, and ToString then falls
            /// back to the hex form.
            /// </summary>
            public static InternalProductInfo Create(BoxTypeStringEncoding nTy, int productCode, int revisionCode)
            {
                InternalProductInfo info = new InternalProductInfo(nTy, productCode, revisionCode);

                if (nTy == BoxTypeStringEncoding.XXDDDD || nTy == BoxTypeStringEncoding.XXDDDD_DDDD || nTy == BoxTypeStringEncoding.XXDDDD_DDDD_DDDD)
                {
                    // The int code and uint mask are both promoted to long, so a code with bit 31
                    // set still yields the correct bits 16..31 for d1. For 0x04D20810 this gives
                    // c1=1, c2=2, d1=1234.
                    info.c1 = (ushort)((productCode & nMask_5_to_10) >> 4);
                    info.c2 = (ushort)((productCode & nMask_11_to_16) >> 10);
                    info.d1 = (ushort)((productCode & nMask_17_to_32) >> 16);

                    info.d2 = (ushort)((revisionCode & nMask_1_to_16));
                    info.d3 = (ushort)((revisionCode & nMask_17_to_32) >> 16);
                }
                else if (nTy == BoxTypeStringEncoding.XXDDDD_XDDD || nTy == BoxTypeStringEncoding.XXDDDD_XDDD_DDDD)
                {
                    info.c1 = (ushort)((productCode & nMask_5_to_10) >> 4);
                    info.c2 = (ushort)((productCode & nMask_11_to_16) >> 10);
                    info.d1 = (ushort)((productCode & nMask_17_to_32) >> 16);

                    // Reverses the XDDD packing: 0x143 gives c3=3 and d2=(0x140 >> 6)=5, with d3
                    // taken from the upper half.
                    info.c3 = (ushort)(revisionCode & nMask_1_to_6);
                    info.d2 = (ushort)(((revisionCode & nMask_7_to_16) >> 6));
                    info.d3 = (ushort)((revisionCode & nMask_17_to_32) >> 16);
                }
                else if (nTy == BoxTypeStringEncoding.XXDDDD_DDDD_XDDD)
                {
                    info.c1 = (ushort)((productCode & nMask_5_to_10) >> 4);
                    info.c2 = (ushort)((productCode & nMask_11_to_16) >> 10);
                    info.d1 = (ushort)((productCode & nMask_17_to_32) >> 16);
                    // The letter is read from bits 16..21 and the ten-bit d3 from bits 22..31,
                    // while d2 keeps the whole low half.
                    info.c3 = (ushort)((revisionCode & nMask_17_to_22) >> 16);

                    info.d2 = (ushort)((revisionCode & nMask_1_to_16));

                    info.d3 = (ushort)((revisionCode & nMask_22_to_32) >> 22);
                }
                else if (nTy == BoxTypeStringEncoding.XXDDDD_XDDD_XDDD)
                {
                    info.c1 = (ushort)((productCode & nMask_5_to_10) >> 4);
                    info.c2 = (ushort)((productCode & nMask_11_to_16) >> 10);

                    info.d1 = (ushort)((productCode & nMask_17_to_32) >> 16);

                    info.c3 = (ushort)((revisionCode & nMask_1_to_6));

                    info.d2 = (ushort)(((revisionCode & nMask_7_to_16) >> 6));

                    info.c4 = (ushort)((revisionCode & nMask_17_to_22) >> 16);

                    info.d3 = (ushort)((revisionCode & nMask_22_to_32) >> 22);
                }

                return info;
            }

            /// <summary>
            /// Cast back to int, so a code with bit 31 set is reported as a negative number.
            /// </summary>
            public int ProductCode { get { return (int)_productCode; } }
            public int RevisionCode { get { return (int)_revisionCode; } }
            public BoxTypeStringEncoding Encoding { get { return this._encoding; } }

            /// <summary>
            /// Rebuilds the text from the unpacked fields. The first letter is left out when c1 is
            /// zero, so a one-letter prefix can appear. D4 and D3 pad with zeros (d1=5 gives
            /// "0005"), but larger values print all their digits.
            /// </summary>
            public override string ToString()
            {
                string productInfostring = String.Empty;

                if (_encoding == BoxTypeStringEncoding.XXDDDD)
                {
                    if (c1 != 0)
                        productInfostring += (char)(c1 + nPC_CHAR_START);
                    productInfostring += (char)(c2 + nPC_CHAR_START);
                    productInfostring += d1.ToString("D4", CultureInfo.InvariantCulture);
                    // Only this branch returns early; the others fall through to the shared return
                    // at the end.
                    return productInfostring;
                }
                else if (_encoding == BoxTypeStringEncoding.XXDDDD_DDDD)
                {
                    if (c1 != 0)
                        productInfostring += (char)(c1 + nPC_CHAR_START);
                    productInfostring += (char)(c2 + nPC_CHAR_START);
                    productInfostring += d1.ToString("D4", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    productInfostring += d2.ToString("D4", CultureInfo.InvariantCulture);
                }
                else if (_encoding == BoxTypeStringEncoding.XXDDDD_DDDD_DDDD)
                {
                    if (c1 != 0)
                        productInfostring += (char)(c1 + nPC_CHAR_START);
                    productInfostring += (char)(c2 + nPC_CHAR_START);
                    productInfostring += d1.ToString("D4", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    productInfostring += d2.ToString("D4", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    productInfostring += d3.ToString("D4", CultureInfo.InvariantCulture);
                }
                else if (_encoding == BoxTypeStringEncoding.XXDDDD_XDDD)
                {
                    if (c1 != 0)
                        productInfostring += (char)(c1 + nPC_CHAR_START);
                    productInfostring += (char)(c2 + nPC_CHAR_START);
                    productInfostring += d1.ToString("D4", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    // The segment letter is restored by adding the '@' offset back, for example
                    // c3=3 gives 'C' followed by the three-digit d2.
                    productInfostring += (char)(c3 + nPC_CHAR_START);
                    productInfostring += d2.ToString("D3", CultureInfo.InvariantCulture);
                }
                else if (_encoding == BoxTypeStringEncoding.XXDDDD_XDDD_DDDD)
                {
                    if (c1 != 0)
                        productInfostring += (char)(c1 + nPC_CHAR_START);
                    productInfostring += (char)(c2 + nPC_CHAR_START);
                    productInfostring += d1.ToString("D4", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    productInfostring += (char)(c3 + nPC_CHAR_START);
                    productInfostring += d2.ToString("D3", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    productInfostring += d3.ToString("D4", CultureInfo.InvariantCulture);
                }
                else if (_encoding == BoxTypeStringEncoding.XXDDDD_DDDD_XDDD)
                {
                    if (c1 != 0)
                        productInfostring += (char)(c1 + nPC_CHAR_START);
                    productInfostring += (char)(c2 + nPC_CHAR_START);
                    productInfostring += d1.ToString("D4", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    productInfostring += d2.ToString("D4", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    productInfostring += (char)(c3 + nPC_CHAR_START);
                    productInfostring += d3.ToString("D3", CultureInfo.InvariantCulture);
                }
                else if (_encoding == BoxTypeStringEncoding.XXDDDD_XDDD_XDDD)
                {
                    if (c1 != 0)
                        productInfostring += (char)(c1 + nPC_CHAR_START);
                    productInfostring += (char)(c2 + nPC_CHAR_START);
                    productInfostring += d1.ToString("D4", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    productInfostring += (char)(c3 + nPC_CHAR_START);
                    productInfostring += d2.ToString("D3", CultureInfo.InvariantCulture);
                    productInfostring += "-";
                    productInfostring += (char)(c4 + nPC_CHAR_START);
                    productInfostring += d3.ToString("D3", CultureInfo.InvariantCulture);
                }
                else
                {
                    // Any encoding without a text layout, including VARIABLE, is shown as two
                    // eight-digit lowercase hex codes.
                    productInfostring = string.Format(CultureInfo.InvariantCulture, "P{0:x8} R{1:x8}", _productCode, _revisionCode);
                }
                return productInfostring;
            }
        }
        #endregion "Class ProductInfo"

        /// <summary>
        /// IsVendorPrivalix
        /// </summary>
        /// <param name="vendorId"></param>
        /// <returns></returns>
        public static bool IsVendorPrivalix(int vendorId)
        {
            // Only the low 24 bits of the vendor id are compared, so values that differ only in
            // the top byte give the same result.
            return (vendorId & 0xFFFFFF) == 0x002;
        }

        /// <summary>
        /// Converts the product info to the Box-Type
        /// </summary>
        /// <param name="productCode"></param>
        /// <param name="revisionCode"></param>
        /// <param name="vendorId"></param>
        /// <returns></returns>
        public static string Convert(int productCode, int revisionCode, int vendorId)
        {
            string ret = "";
            try
            {
                ret = "XXyyyy-yyyy-yyyy";
                // A zero or negative product code skips decoding even for a matching vendor and is
                // shown in hex.
                if (IsVendorPrivalix(vendorId) && productCode > 0)
                {
                    uint nMask_ty;
                    int nMask_xxdddd;
                    ret = "";
                    // The low nibble is cast to BoxTypeStringEncoding whether or not a named
                    // member exists for it; unnamed values end up in the hex branch of ToString.
                    nMask_ty = (uint)((productCode & 0xf));
                    nMask_xxdddd = (int)(nMask_ty & 0x0f);

                    ret = InternalProductInfo.Create((BoxTypeStringEncoding)nMask_xxdddd, productCode, revisionCode).ToString();
                }
                else
                {
                    // For example, productCode 0x10 with revisionCode 1 gives "P00000010
                    // R00000001".
                    ret = string.Format(CultureInfo.InvariantCulture, "P{0:x8} R{1:x8}", productCode, revisionCode);
                }
            }
            catch (Exception exc)
            {
                // The failure is traced, then rethrown with throw; so the caller still sees the
                // original exception and stack.
                UtilitiesModule.Trace.TraceError(exc);
                throw;
            }
            return ret;
        }

        /// <summary>
        /// Gets the productinfo from the Box-Type string
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        /// <exception cref="FormatException"></exception>
        public static ProductInfo Convert(string str)
        {
            // Parses text to codes in three steps (pattern match, group extraction, packing) and
            // throws FormatException if the first two fail; the result is always tagged with the
            // fixed vendor value.
            Match match = null;
            BoxTypeStringEncoding type = BoxTypeStringEncoding.VARIABLE;
            if (tryParse(str, out type, out match))
            {
                InternalProductInfo info = null;

                if (TryGetProductInfo(match, type, out info))
                    return new ProductInfo(info.ProductCode, info.RevisionCode, Vendor.Privalix);
                throw new System.FormatException();
            }
            else
            {
                throw new System.FormatException();
            }
        }

        /// <summary>
        /// Tries to get the productinfo from the Box-Type string
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        /// <exception cref="FormatException"></exception>
        public static bool TryConvert(string str, out ProductInfo info)
        {
            // Same path as Convert(string), but on failure it reports false and sets info to
            // ProductInfo.Empty instead of throwing.
            Match match = null;
            BoxTypeStringEncoding type = BoxTypeStringEncoding.VARIABLE;
            if (tryParse(str, out type, out match))
            {
                InternalProductInfo internalProductInfo = null;

                if (TryGetProductInfo(match, type, out internalProductInfo))
                {
                    info = new ProductInfo(internalProductInfo.ProductCode, internalProductInfo.RevisionCode, Vendor.Privalix);
                    return true;
                }
            }
            info = ProductInfo.Empty;
            return false;
        }

        /// <summary>
        /// Tries to determine the encoding and the match-object containinc (x1),(x2),(x3),(d1),(d2),(d3) values
        /// </summary>
        /// <param name="str"></param>
        /// <param name="type"></param>
        /// <param name="match"></param>
        /// <returns></returns>
        private static bool tryParse(string str, out BoxTypeStringEncoding type, [NotNullWhen(true)] out Match match)
        {
            // The patterns are anchored and differ in segment count or shape, so at most one can
            // match and their order affects only speed. On failure, type stays VARIABLE and match
            // holds the last unsuccessful Match.
            match = null;
            type = BoxTypeStringEncoding.VARIABLE;
            match = REG_XXDDDD.Match(str);
            // 1
            if (match.Success)
            {
                type = BoxTypeStringEncoding.XXDDDD;
                return true;
            }

            // 2
            match = REG_XXDDDD_DDDD.Match(str);
            if (match.Success)
            {
                type = BoxTypeStringEncoding.XXDDDD_DDDD;
                return true;
            }

            // 3
            match = REG_XXDDDD_DDDD_DDDD.Match(str);
            if (match.Success)
            {
                type = BoxTypeStringEncoding.XXDDDD_DDDD_DDDD;
                return true;
            }

            // 4
            match = REG_XXDDDD_XDDD.Match(str);
            if (match.Success)
            {
                type = BoxTypeStringEncoding.XXDDDD_XDDD;
                return true;
            }

            // 5
            match = REG_XXDDDD_XDDD_DDDD.Match(str);
            if (match.Success)
            {
                type = BoxTypeStringEncoding.XXDDDD_XDDD_DDDD;
                return true;
            }

            // 6
            match = REG_XXDDDD_DDDD_XDDD.Match(str);
            if (match.Success)
            {
                type = BoxTypeStringEncoding.XXDDDD_DDDD_XDDD;
                return true;
            }

            // 7
            match = REG_XXDDDD_XDDD_XDDD.Match(str);
            if (match.Success)
            {
                type = BoxTypeStringEncoding.XXDDDD_XDDD_XDDD;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the internalproductinfo by a given string
        /// </summary>
        /// <param name="match"></param>
        /// <param name="type"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        private static bool TryGetProductInfo(Match match, BoxTypeStringEncoding type, [NotNullWhen(true)] out InternalProductInfo info)
        {
            // Groups missing from the pattern leave empty letters and zero numbers, which the
            // constructor treats as absent. VARIABLE, or any other type, leaves info null and
            // returns false.
            info = null;
            string c1 = string.Empty;
            string c2 = string.Empty;
            string c3 = string.Empty;
            ushort d1 = 0;
            ushort d2 = 0;
            ushort d3 = 0;

            switch (type)
            {
                // 1 .. 7
                case BoxTypeStringEncoding.XXDDDD:
                case BoxTypeStringEncoding.XXDDDD_XDDD:
                case BoxTypeStringEncoding.XXDDDD_DDDD_DDDD:
                case BoxTypeStringEncoding.XXDDDD_DDDD:
                case BoxTypeStringEncoding.XXDDDD_XDDD_XDDD:
                case BoxTypeStringEncoding.XXDDDD_XDDD_DDDD:
                case BoxTypeStringEncoding.XXDDDD_DDDD_XDDD:
                    {
                        if (match.Groups["x1"].Success)
                            c1 = match.Groups["x1"].Value;
                        if (match.Groups["x2"].Success)
                            c2 = match.Groups["x2"].Value;
                        if (match.Groups["x3"].Success)
                            c3 = match.Groups["x3"].Value;
                        // The patterns allow at most four digits, so each value is at most 9999
                        // and fits a ushort.
                        if (match.Groups["d1"].Success)
                            d1 = ushort.Parse(match.Groups["d1"].Value, CultureInfo.InvariantCulture);
                        if (match.Groups["d2"].Success)
                            d2 = ushort.Parse(match.Groups["d2"].Value, CultureInfo.InvariantCulture);
                        if (match.Groups["d3"].Success)
                            d3 = ushort.Parse(match.Groups["d3"].Value, CultureInfo.InvariantCulture);
                        // Packing happens inside the constructor, so the returned object already
                        // carries its product and revision codes.
                        info = new InternalProductInfo(type, c1, c2, c3, d1, d2, d3);
                    }
                    break;
                case BoxTypeStringEncoding.VARIABLE:
                    break;
            }
            return info != null;
        }

        /// <summary>
        /// Converts the Product-Info to the Box-Type
        /// </summary>
        /// <param name="stSlaveIdentity"></param>
        /// <returns></returns>
        public static string Convert(ProductInfo stSlaveIdentity)
        {
            // Passes the identity's codes and vendor id to the numeric overload, so the vendor
            // test and the hex fallback apply unchanged.
            return Convert(stSlaveIdentity.ProductCode, stSlaveIdentity.RevisionCode, stSlaveIdentity.VendorID);
        }
        #endregion Methods
    }
}
