using System;

namespace DrabeLix
{
    /// <summary>
    /// The link to the devices, handed in by the library's caller (in the configuring tool, its
    /// serial port). ReadLineConvertBytes returns one received line without its line end and
    /// blocks while timeout is -1. Once the link is closed it returns "" and never throws, since
    /// an exception would end the shared reader thread and the process.
    /// </summary>
    public interface ICommunicationInterface
    {
        bool open();
        void close();
        void Write(byte[] buffer, int offset, int count);
        void WriteLine(String text);
        String ReadLineConvertBytes(int timeout);
    }
}
