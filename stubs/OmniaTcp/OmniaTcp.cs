/*
 * Stand-in for the IPC library that links this service to the command server (which commands the
 * controllers). Transport only, over folders under ipc/ in the working folder: SendData writes one
 * file (*.bin) with the packet into the folder named after the destination; ReceiveData takes the
 * oldest file from the folder named at Init_SPX. Nothing answers by itself: acknowledgements are
 * frames that someone drops into that folder.
 *
 * Frames (OmniaMsgHeader) are 64 bytes: an 18-byte header, then the message body from offset 18,
 * unused bytes zero. Integers are 4 bytes, big-endian. Header layout:
 *   0-3 IdSender, 4-7 IdAddress, 8 BClass, 9 BType, 10 BSenderType, 11 BAddressType,
 *   12-17 time the header was written.
 * A time (PutTimestamp) is 6 bytes: year % 100, month, day, hour, minute, second.
 * An acknowledgement frame from the command server is at least 23 bytes: the header, the command
 * id at 18-21 and the status at 22.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using Braroro.Elvovia.TC.Libs.PubSub;

namespace Braroro.Italia.TC.Libs.OmniaTcp
{
    public interface IIPC
    {
        int Init_SPX(string name);

        string GetError_SPX();

        int SendData(byte[] data, int length, string destination);

        int ReceiveData(ref byte[] data);

        void Close_SPX();
    }

    public class IPC : IIPC
    {
        private const string Root = "ipc";

        private string inbox;
        private string error = string.Empty;

        public int Init_SPX(string name)
        {
            try
            {
                this.inbox = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
                return 0;
            }
            catch (Exception ex)
            {
                this.error = ex.Message;
                return -1;
            }
        }

        public string GetError_SPX() => this.error;

        public int SendData(byte[] data, int length, string destination)
        {
            try
            {
                SpoolFolder.Write(Path.Combine(Root, destination), data.Take(length).ToArray(), ".bin");
                return length;
            }
            catch (Exception ex)
            {
                this.error = ex.Message;
                return -1;
            }
        }

        public int ReceiveData(ref byte[] data)
        {
            var file = this.inbox == null ? null : new DirectoryInfo(this.inbox).GetFiles()
                .Where(info => info.Extension != ".tmp")
                .OrderBy(info => info.LastWriteTimeUtc).ThenBy(info => info.Name, StringComparer.Ordinal)
                .FirstOrDefault();
            if (file == null)
            {
                return 0;
            }

            data = File.ReadAllBytes(file.FullName);
            file.Delete();
            return data.Length;
        }

        public void Close_SPX() => this.inbox = null;
    }
}

namespace Braroro.Italia.TC.Libs.OmniaTcp.Utils
{
    [Serializable]
    public class OmniaMsgHeader
    {
        public const int FrameLength = 64;

        protected byte[] byteArrayData = new byte[FrameLength];

        public int IdSender { get; set; }

        public int IdAddress { get; set; }

        public byte BClass { get; set; }

        public byte BType { get; set; }

        public byte BSenderType { get; set; }

        public byte BAddressType { get; set; }

        public static int ByteArrayToInt(byte[] buffer, int offset) => BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(offset, 4));

        public virtual byte[] ToByteArray()
        {
            this.IntToByteArray(this.byteArrayData, 0, this.IdSender);
            this.IntToByteArray(this.byteArrayData, 4, this.IdAddress);
            this.byteArrayData[8] = this.BClass;
            this.byteArrayData[9] = this.BType;
            this.byteArrayData[10] = this.BSenderType;
            this.byteArrayData[11] = this.BAddressType;
            this.PutTimestamp(this.byteArrayData, 12, DateTime.Now);
            return this.byteArrayData;
        }

        public void PutTimestamp(byte[] buffer, int offset, DateTime time)
        {
            buffer[offset] = (byte)(time.Year % 100);
            buffer[offset + 1] = (byte)time.Month;
            buffer[offset + 2] = (byte)time.Day;
            buffer[offset + 3] = (byte)time.Hour;
            buffer[offset + 4] = (byte)time.Minute;
            buffer[offset + 5] = (byte)time.Second;
        }

        public void IntToByteArray(byte[] buffer, int offset, int value) => BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(offset, 4), value);
    }
}
