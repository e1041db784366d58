/*
 * Moves whole strings over a message-mode pipe as UTF-16 bytes. ReadString gathers the chunks of
 * one message in memory until the pipe reports that the message is complete, then decodes them.
 * WriteString encodes a string and writes it in one call, cutting it to at most 65534 bytes. Both
 * methods return a VCResult and trace errors instead of throwing, so callers test Succeeded rather
 * than catching exceptions.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Pipes;
using Siemens.VirtualCommisioning.Utilities;

namespace Siemens.VirtualCommisioning.SVCCOACommLibManaged
{
    public class StringStreamConverter
    {
        private PipeStream _ioStream;
        /// <summary>
        /// UnicodeEncoding with default arguments is little-endian UTF-16, two bytes per code unit;
        /// both ends must use it for the text to arrive unchanged.
        /// </summary>
        private UnicodeEncoding _streamEncoding;
        /// <summary>
        /// Size of the chunk taken by each Read call; it does not limit the message length, because
        /// ReadString keeps reading until the message is complete.
        /// </summary>
        private int _streamBuffSize;

        public StringStreamConverter(PipeStream ioStream, int streamBuffSize)
        {
            _ioStream = ioStream;
            _streamEncoding = new UnicodeEncoding();
            _streamBuffSize = streamBuffSize;
        }

        #region Public Methods

        public VCResult<string> ReadString()
        {
            var readResult = new VCResult<string>();

            if (_ioStream == null)
            {
                ServiceTracer.TraceError("No stream object!");
                return readResult;
            }

            if (_streamEncoding == null)
            {
                ServiceTracer.TraceError("No encoding object!");
                return readResult;
            }

            // Chunks are collected here because one message may span several reads; with a
            // 4096-byte buffer, a 10000-byte message arrives as reads of 4096, 4096 and 1808
            // bytes.
            var ms = new MemoryStream();

            // Read the request from the client.
            byte[] buffer = new byte[_streamBuffSize];
            int readCount = 0;

            try
            {
                do
                {
                    // IsMessageComplete depends on message transmission mode, which the connector
                    // uses; it becomes true after the read that takes the last bytes of the
                    // message.
                    readCount = _ioStream.Read(buffer, 0, buffer.Length);
                    ms.Write(buffer, 0 , readCount);
                }
                while (!_ioStream.IsMessageComplete);
            }
            catch (System.ArgumentNullException ex)
            {
                ServiceTracer.TraceError("ArgumentNullException: " + ex.ToString());
                return readResult;
            }
            catch (System.NotSupportedException ex)
            {
                ServiceTracer.TraceError("NotSupportedException: " + ex.ToString());
                return readResult;
            }
            catch (System.ArgumentOutOfRangeException ex)
            {
                ServiceTracer.TraceError("ArgumentOutOfRangeException: " + ex.ToString());
                return readResult;
            }
            catch (System.ArgumentException ex)
            {
                ServiceTracer.TraceError("ArgumentException: " + ex.ToString());
                return readResult;
            }
            catch (System.IO.IOException ex)
            {
                ServiceTracer.TraceError("IOException: " + ex.ToString());
                return readResult;
            }
            catch (System.ObjectDisposedException ex)
            {
                ServiceTracer.TraceError("ObjectDisposedException: " + ex.ToString());
                return readResult;
            }
            catch (System.InvalidOperationException ex)
            {
                ServiceTracer.TraceError("InvalidOperationException: " + ex.ToString());
                return readResult;
            }

            string request;
            try
            {
                // With default settings, an odd byte count leaves a partial character at the end,
                // which the encoding replaces with a substitute character instead of throwing.
                request = _streamEncoding.GetString(ms.ToArray());
            }
            catch (System.ArgumentException ex)
            {
                ServiceTracer.TraceError("ArgumentException: " + ex.ToString());
                return readResult;
            }
            catch (System.NotSupportedException ex)
            {
                ServiceTracer.TraceError("NotSupportedException: " + ex.ToString());
                return readResult;
            }
            catch (System.IO.IOException ex)
            {
                ServiceTracer.TraceError("IOException: " + ex.ToString());
                return readResult;
            }
            catch (System.ObjectDisposedException ex)
            {
                ServiceTracer.TraceError("ObjectDisposedException: " + ex.ToString());
                return readResult;
            }

            ServiceTracer.TraceInfo("Read: {0}", request);

            // An empty message still gives a successful result holding an empty string; the
            // connector skips such results.
            return new VCResult<string>(request, true);
        }

        /// <summary>
        /// Returns the number of bytes written. The result is marked unsuccessful when nothing was
        /// written or when the text was shortened.
        /// </summary>
        public VCResult<int> WriteString(string content)
        {
            var byteCount = new VCResult<int>();

            if (string.IsNullOrEmpty(content))
            {
                ServiceTracer.TraceError("No content to write!");
                return byteCount;
            }

            if (_streamEncoding == null)
            {
                ServiceTracer.TraceError("No encoding object!");
                return byteCount;
            }

            if (_ioStream == null)
            {
                ServiceTracer.TraceError("No stream object!");
                return byteCount;
            }

            byte[] buffer = null;
            int byteCountVal = 0;

            try
            {
                // GetBytes emits no byte-order mark, so the bytes are exactly the UTF-16 code
                // units of the content.
                buffer = _streamEncoding.GetBytes(content);
                byteCountVal = buffer.Length;
            }
            catch (System.Text.EncoderFallbackException ex)
            {
                ServiceTracer.TraceError("EncoderFallbackException: " + ex.ToString());
                return byteCount;
            }

            // at most 65535 bytes a write, in whole UTF-16 characters
            if (byteCountVal > 65535)
            {
                ServiceTracer.TraceError("Content too long, cut to 65534 bytes!");
                // 65534 is the largest even count not above 65535, so the cut falls on a code-unit
                // boundary; a 40000-character string is 80000 bytes, and only its first 32767
                // characters are sent.
                byteCountVal = 65534;
            }

            try
            {
                // The whole buffer, or its cut part, goes out in one Write, which in message mode
                // forms one message for the reader.
                _ioStream.Write(buffer, 0, byteCountVal);
                ServiceTracer.TraceInfo("Write:{0}", FromByteString(buffer, byteCountVal));
            }
            catch (System.ArgumentException ex)
            {
                ServiceTracer.TraceError("ArgumentException: " + ex.ToString());
                return byteCount;
            }
            catch (System.ObjectDisposedException ex)
            {
                ServiceTracer.TraceError("ObjectDisposedException: " + ex.ToString());
                return byteCount;
            }
            catch (System.NotSupportedException ex) 
            {
                ServiceTracer.TraceError("NotSupportedException: " + ex.ToString());
                return byteCount;
            }
            catch (System.IO.IOException ex)
            {
                ServiceTracer.TraceError("IOException: " + ex.ToString());
                return byteCount;
            }

            // Success is reported only when nothing was cut; in the 80000-byte example the result
            // holds 65534 but is marked unsuccessful.
            return new VCResult<int>(byteCountVal, byteCountVal == buffer.Length);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Used only to trace what was written; any failure gives the placeholder text instead of
        /// an exception.
        /// </summary>
        private string FromByteString(byte[] buffer, int count)
        {
            string result = "<Convert error>";

            if (_streamEncoding == null)
            {
                ServiceTracer.TraceError("No encoding object!");
                return result;
            }

            if (buffer == null || count <= 0)
            {
                ServiceTracer.TraceError("Invalid input!");
                return result;
            }

            try
            {
                result = _streamEncoding.GetString(buffer, 0, count);
            }
            catch (System.ArgumentException ex)
            {
                ServiceTracer.TraceError("ArgumentException: " + ex.ToString());
            }

            return result;
        }

        #endregion
    }
}
