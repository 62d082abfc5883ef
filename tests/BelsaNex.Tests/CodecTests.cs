/*
 * Runs the MTP codec against hand-built byte buffers and round trips: an operation, a big-endian
 * response and a short one, a property list in the phone's layout, the PC's own property-list
 * encoding, and array counts longer than their data. Each test builds its input, makes one codec
 * call and compares fields, and no test shares state with another.
 */
using BelsaNex.Mtp;
using System;
using System.Collections.Generic;
using Xunit;

namespace BelsaNex.Tests
{
    public class CodecTests
    {
        [Fact]
        public void OperationRoundTripsThroughTheCodec()
        {
            MtpOperation o = new MtpOperation();
            o.Code = 0x9808;
            o.SessionID = 7;
            o.TransactionID = 9;
            o.Parameters[0] = 1;
            o.Parameters[4] = 0xA0B0C0D0;
            byte[] bs = MtpCdec.EncodeOperation(o);

            // 36 bytes are the 6-byte container header, then 2 for the code, 4 each for the
            // session and transaction IDs, and 4 for each of five parameters: 6 + 2 + 8 + 20.
            Assert.Equal(36, bs.Length);
            MtpContainerHeader h = MtpCdec.DecodeContainerHeader(bs, 0, bs.Length);
            Assert.Equal(36u, h.Length);
            Assert.Equal((ushort)MtpContatinerType.COMMAND, h.Type);
            // The receiver decodes the bytes after the container header from the start of its buffer.
            byte[] body = new byte[bs.Length - 6];
            Array.Copy(bs, 6, body, 0, body.Length);
            MtpOperation d = MtpCdec.DecodeOperation(body, 0, body.Length);
            Assert.Equal(o.Code, d.Code);
            Assert.Equal(7u, d.SessionID);
            Assert.Equal(9u, d.TransactionID);
            // Parameters 1 to 3 were never set and come back as 0, so the decoded array still has
            // all five slots.
            Assert.Equal(new uint[] { 1, 0, 0, 0, 0xA0B0C0D0 }, d.Parameters);
        }

        [Fact]
        public void ResponseIsReadBigEndianAndAShortOneKeepsDefaults()
        {
            // Read big-endian, 0x20 0x01 is code 0x2001, which the test expects to be OK, then
            // session 5, transaction 6 and a single parameter 0x00000102, so 14 bytes hold only
            // that one parameter.
            byte[] bs = { 0x20, 0x01, 0, 0, 0, 5, 0, 0, 0, 6, 0, 0, 0x01, 0x02 };
            MtpResponse r = MtpCdec.DecodeResponse(bs, 0, bs.Length);

            Assert.Equal((ushort)MtpResponseCode.OK, r.Code);
            Assert.Equal(5u, r.SessionID);
            Assert.Equal(6u, r.TransactionID);
            Assert.Equal(0x102u, r.Parameters[0]);
            // The second parameter is not in the buffer and keeps its default of 0.
            Assert.Equal(0u, r.Parameters[1]);
            // Nine bytes are one short of code, session and transaction (2 + 4 + 4), and the
            // decoded response keeps even its code at 0.
            Assert.Equal(0, MtpCdec.DecodeResponse(bs, 0, 9).Code);
        }

        [Fact]
        public void PropertyListDecodesTheValuesAPhoneSends()
        {
            byte[] name = PrimitiveTypeCdec.EncodeString("a.txt");
            // A count of 4, then each entry as object handle (4 bytes), property code (2), data
            // type (2) and value: parent 42 in four value bytes, then the size in eight value
            // bytes, high word 1 and low word 2, which gives 0x100000002.
            List<byte> bs = new List<byte> { 0, 0, 0, 4 };
            bs.AddRange(new byte[] { 0, 0, 0, 1, 0xDC, 0x0B, 0, 6, 0, 0, 0, 42 });
            bs.AddRange(new byte[] { 0, 0, 0, 1, 0xDC, 0x04, 0, 8, 0, 0, 0, 1, 0, 0, 0, 2 });
            // A 16-bit array ahead of the name: the decoder must step over all of it.
            bs.AddRange(new byte[] { 0, 0, 0, 1, 0xD0, 0x00, 0x40, 0x04, 0, 0, 0, 2, 0, 7, 0, 8 });
            // The name comes last, with type 0xFFFF and then the codec's own encoding of a.txt, so
            // it only decodes if every earlier value was skipped at its full length.
            bs.AddRange(new byte[] { 0, 0, 0, 1, 0xDC, 0x07, 0xFF, 0xFF });
            bs.AddRange(name);
            MtpPropertyList list = new MtpPropertyList();
            // The whole buffer arrives in one DataProgress, with length, count and transferred all
            // equal to its size.
            list.OnDataReceived(new Common.DataProgress { Data = bs.ToArray(), Length = bs.Count, Count = (ulong)bs.Count, Transfered = (ulong)bs.Count });

            MtpBasicProperties p = MtpBasicProperties.Parse(list);
            Assert.Equal(42u, p.ParentObject);
            Assert.Equal(0x100000002UL, p.ObjectSize);
            Assert.Equal("a.txt", p.Name);
        }

        [Fact]
        public void APropertyListThePcEncodesDecodesBackWhateverItsSize()
        {
            MtpPropertyList list = new MtpPropertyList();
            // Two 250-character strings push the encoded list past 1024 bytes, which is checked
            // before the list is decoded.
            list.AddNameProperty(new string('n', 250) + ".txt");
            list.AddMimeTypeProperty(new string('m', 250));
            list.AddFileTypeProperty(MtpFileType.FOLDER);
            byte[] bs = MtpCdec.EncodePropertyList(list.Properties);

            Assert.True(bs.Length > 1024);
            List<MtpProperty> d = MtpCdec.DecodePropertyList(bs);
            Assert.Equal(3, d.Count);
            Assert.Equal(new string('n', 250) + ".txt", d[0].PropertyValue);
            Assert.Equal(new string('m', 250), d[1].PropertyValue);
            // The folder file type decodes as format 0x3001, the value that the stub's summary
            // gives for a folder.
            Assert.Equal((ushort)0x3001, d[2].PropertyValue);
        }

        [Fact]
        public void ArrayCountLongerThanTheBufferIsRefused()
        {
            int len;
            // The count says 3, but only two 32-bit values (8 bytes) follow, so the checked
            // decoder throws.
            byte[] bs = { 0, 0, 0, 3, 0, 0, 0, 1, 0, 0, 0, 2 };
            Assert.Throws<ArgumentOutOfRangeException>(() => PrimitiveTypeCdec.DecodeAUInt32(bs, 0, out len));
            // A count of 9 with a single byte after it gives an empty array instead of an
            // exception.
            Assert.Empty(MtpCdec.DecodeUInt32Array(new byte[] { 0, 0, 0, 9, 1 }));
        }
    }
}
