/*
 * Wraps an EcSlave as an EtherCATBoxBase so that it can be written to XML or to a fixed-width text
 * row together with its EtherCAT state and its neighbours. The base SerializeXml calls the
 * SerializeInnerXml override here, which adds state, previous and next names, branches and CRC
 * errors after the base fields. The text row and the hiding SerializeTextHeader share one column
 * layout.
 */
using System;
using System.Collections.Generic;
using EtherCAT;
using System.Xml;
using System.IO;
using System.Globalization;
using TwinCAT.SystemService;

namespace TwinCAT.SystemManager.Compare
{
    public class BoxOnline : EtherCATBoxBase
    {
        /// <summary>
        /// Every online box is typed Coupler, has no parent and is not hot-connect, whatever the
        /// slave is.
        /// </summary>
        public BoxOnline(int id, EcSlave slave)
            : base(EcBoxType.Coupler, id, slave.Address, slave.EtherCATInfo, null)
        {
            _ecSlave = slave;
            hotConnect = false;
        }

        public EcSlave EcSlave
        {
            get
            {
                return _ecSlave;
            }
        }

        protected override void SerializeInnerXml(XmlWriter xmlWriter)
        {
            // The base call must come first: it writes the Position and Type attributes, and
            // XmlWriter accepts attributes only before any child element of Box.
            base.SerializeInnerXml(xmlWriter);

            // write the operational state of the box/slave {availably for online configuration only)
            xmlWriter.WriteElementString("EtherCATState", _ecSlave.State.ToString());

            EcBase previous = this.EcSlave.Previous;
            // A box with no previous neighbour but a positive physical address is written as
            // following Master; with address 0, or -1 when there is no identity, no Previous
            // element is written.
            if (previous != null)
            {
                xmlWriter.WriteElementString("Previous", previous.Name);
            }
            // info for the root coupler
            else if (this.PhysicalAddress > 0)
            {
                xmlWriter.WriteElementString("Previous", "Master");
            }

            EcBase next = this.EcSlave.NextInternal;
            if (next != null)
            {
                xmlWriter.WriteElementString("Next", next.Name);
            }

            // Branches is written only when non-empty, one Branch element per neighbour name, so
            // both an empty list and a null list give no Branches element.
            IList<EcBase> branches = this.EcSlave.Branches;
            if (branches != null && branches.Count > 0)
            {
                xmlWriter.WriteStartElement("Branches");

                foreach (EcBase branch in branches)
                {
                    xmlWriter.WriteElementString("Branch", branch.Name);
                }

                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteElementString("PortCRCErrors", this.EcSlave.PortCrcError.ToString());
        }

        public override void SerializeText(TextWriter writer)
        {
            // Previous starts empty and follows the same Master rule as the XML output.
            string previous = "";
            if (this.EcSlave.Previous != null)
            {
                previous = this.EcSlave.Previous.Name;
            }
            // info for the root coupler
            else if (this.PhysicalAddress > 0)
            {
                previous = "Master";
            }

            string next = string.Empty;
            if (this.EcSlave.NextInternal != null)
            {
                next = this.EcSlave.NextInternal.Name;
            }

            string branches = string.Empty;
            // Each branch name gets a trailing semicolon, so branches A and B give "A;B;".
            if (this.EcSlave.Branches != null && this.EcSlave.Branches.Count > 0)
            {
                foreach (EcBase branch in this.EcSlave.Branches)
                {
                    branches += (branch.Name + ";");
                }
            }

            string crcErrors = this.EcSlave.PortCrcError.ToString();

            // Here the converter supplies the state text, while the XML output uses
            // State.ToString().
            string ecState = EcOperationalStateConverter.ToString(this._ecSlave.State);

            // The widths 4, 30, 8, 10, 18, 8, 20, 40, 40 and 80 must stay equal to those in
            // SerializeTextHeader below. Negative widths left-align and pad, but they never cut a
            // longer value.
            writer.WriteLine(
                String.Format(CultureInfo.InvariantCulture, "{0,-4}", Position)
                + String.Format(CultureInfo.InvariantCulture, "{0,-30}", Name)
                + String.Format(CultureInfo.InvariantCulture, "{0,-8}", PhysicalAddress.ToString())
                + String.Format(CultureInfo.InvariantCulture, "{0,-10}", ProductCode.ToString())
                + String.Format(CultureInfo.InvariantCulture, "{0,-18}", ProductRevision)
                + String.Format(CultureInfo.InvariantCulture, "{0,-8}", ecState)
                + String.Format(CultureInfo.InvariantCulture, "{0,-20}", crcErrors)
                + String.Format(CultureInfo.InvariantCulture, "{0,-40}", previous)
                + String.Format(CultureInfo.InvariantCulture, "{0,-40}", next)
                + String.Format(CultureInfo.InvariantCulture, "{0,-80}", branches));
        }

        /// <summary>
        /// Hides the base header because this row has more and wider columns; calling
        /// EtherCATBoxBase.SerializeTextHeader prints the shorter base header.
        /// </summary>
        public new static void SerializeTextHeader(TextWriter writer)
        {
            writer.WriteLine(
                String.Format(CultureInfo.InvariantCulture, "{0,-4}", "Pos")
                + String.Format(CultureInfo.InvariantCulture, "{0,-30}", "Name")
                + String.Format(CultureInfo.InvariantCulture, "{0,-8}", "Addr")
                + String.Format(CultureInfo.InvariantCulture, "{0,-10}", "ProductID")
                + String.Format(CultureInfo.InvariantCulture, "{0,-18}", "Revision")
                + String.Format(CultureInfo.InvariantCulture, "{0,-8}", "EcState")
                + String.Format(CultureInfo.InvariantCulture, "{0,-20}", "CrcErrors")
                + String.Format(CultureInfo.InvariantCulture, "{0,-40}", "Previous")
                + String.Format(CultureInfo.InvariantCulture, "{0,-40}", "Next")
                + String.Format(CultureInfo.InvariantCulture, "{0,-80}", "Branches"));
        }

        private EcSlave _ecSlave;
    }
}
