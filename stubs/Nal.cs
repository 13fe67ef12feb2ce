// Stand-in for the Nal libraries, which cannot be had here.
using System;
using System.Linq;
using System.Buffers.Binary;

namespace Nal.Sms
{
    // Hex user data. Multipart SMS data starts with the concatenation header (3GPP TS 23.040,
    // element 00): 05 00 03, reference number, part count, part number.
    public class SmsMessage
    {
        public int ReferenceNumber { get; set; }
        public int PartCount { get; set; }
        public int PartNumber { get; set; }
        public byte[] UserData { get; set; }

        public static SmsMessage Parse(string text)
        {
            if (text.Length % 2 != 0 || !text.All(Uri.IsHexDigit))
                return null;
            byte[] data = Convert.FromHexString(text);
            SmsMessage message = new SmsMessage { UserData = data };
            if (data.Length >= 6 && data[0] == 5 && data[1] == 0 && data[2] == 3)
            {
                message.ReferenceNumber = data[3];
                message.PartCount = data[4];
                message.PartNumber = data[5];
                message.UserData = data[6..];
            }
            return message;
        }
    }
}

namespace Nal.GpsReport
{
    // Big-endian: uint seconds since 1970 UTC, then int latitude and longitude in millionths
    // of a degree. Bytes after the 12th are ignored.
    public class GpsReport
    {
        public DateTime Time { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public static GpsReport Parse(byte[] data)
        {
            if (data.Length < 12)
                return null;
            GpsReport report = new GpsReport();
            report.Time = DateTime.UnixEpoch.AddSeconds(BinaryPrimitives.ReadUInt32BigEndian(data));
            report.Latitude = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4)) / 1e6;
            report.Longitude = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(8)) / 1e6;
            if (Math.Abs(report.Latitude) > 90 || Math.Abs(report.Longitude) > 180)
                return null;
            return report;
        }
    }
}

namespace Nal.RemoteUpdate
{
    // Program.cs imports this and calls nothing from it.
}
