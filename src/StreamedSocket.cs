/*
 * Wraps a TCP socket in line-based text reading and writing. A socket is either created
 * unconnected and later connected by Open, or passed in already accepted; either way SetupStream
 * builds one network stream shared by a reader and an auto-flushing writer. The WriteLine
 * overloads, WriteLines and ReadLine all go through these and echo to the console while Debug is
 * set. Reads and writes need the stream first, since the reader and writer stay null until
 * SetupStream runs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NatoNews.Server {
/// <summary>
/// Opens a TCP connection and communicates using a network stream.
/// </summary>
public class StreamedSocket {
    /// <summary>
    /// Static, so it switches console echo for every instance at once.
    /// </summary>
    public static bool Debug = false;
    private Socket _Socket;
    private NetworkStream _Stream;
    private StreamReader _Reader;
    private StreamWriter _Writer;

    public StreamedSocket() {
        _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    }

    public StreamedSocket(Socket Client) {
        _Socket = Client;
        // An unconnected socket gets no stream here, so Open must run before any read or write.
        if (Client.Connected)
            SetupStream();
    }

    /// <summary>
    /// Gets the remote address
    /// </summary>
    public IPAddress Address {
        get {
            return ((IPEndPoint) _Socket.RemoteEndPoint).Address;
        }
    }

    /// <summary>
    /// Connect to the server
    /// </summary>
    public bool Open(string HostName, int Port) {

        // A closed socket cannot connect again, so reconnecting builds a new one.
        if (_Socket.Connected) {
            Close();
            _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        try {
            // Only the first resolved address is tried, and a connect failure returns false
            // instead of throwing.
            _Socket.Connect(new IPEndPoint(Dns.Resolve(HostName).AddressList[0], Port));
        } catch (SocketException) {
            return false;
        }

        SetupStream();
        return true;
    }

    private void SetupStream() {
        _Stream = new NetworkStream(_Socket);
        _Reader = new StreamReader(_Stream, Encoding.Default);
        _Writer = new StreamWriter(_Stream, Encoding.Default);
        // Each line is sent as soon as it is written, so a reply can be read without a separate
        // flush.
        _Writer.AutoFlush = true;
    }

    public void Close() {
        if (_Stream != null)
            _Stream.Close();

        // Shutdown throws on an unconnected socket, so it is only called while connected.
        if (_Socket.Connected)
            _Socket.Shutdown(SocketShutdown.Both);
        _Socket.Close();
    }


    public void WriteLine(string Line) {
        _Writer.WriteLine(Line);
        if (Debug) Console.WriteLine("Write:\t" + Line);            
    }

    public void WriteLine(string Line, object Arg) {
        _Writer.WriteLine(Line, Arg);
        if (Debug) Console.WriteLine("Write:\t" + Line, Arg);            
    }

    public void WriteLine(string Line, object Arg0, object Arg1) {
        _Writer.WriteLine(Line, Arg0, Arg1);
        if (Debug) Console.WriteLine("Write:\t" + Line, Arg0, Arg1);            
    }

    public void WriteLine(string Line, object Arg0, object Arg1, object Arg2) {
        _Writer.WriteLine(Line, Arg0, Arg1, Arg2);
        if (Debug) Console.WriteLine("Write:\t" + Line, Arg0, Arg1, Arg2);            
    }

    public void WriteLine(string Line, object Arg0, object Arg1, object Arg2, object Arg3) {
        _Writer.WriteLine(Line, Arg0, Arg1, Arg2, Arg3);
        if (Debug) Console.WriteLine("Write:\t" + Line, Arg0, Arg1, Arg2, Arg3);            
    }

    public void WriteLines(string lines) {
        StringReader reader = new StringReader(lines);
        try {
            // Peek gives -1 at the end of the text, so "a\r\nb" is sent as "a" and then "b".
            while (reader.Peek() >= 0) 
                WriteLine(reader.ReadLine());
        } finally {
            reader.Close();
        }
    }

    public string ReadLine() {
        // Returns null once the remote side has closed the stream.
        string result = _Reader.ReadLine();
        if (Debug) Console.WriteLine("Read:\t" + result);            
        return result;
    }
    }
}
