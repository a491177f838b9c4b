/*
 * Streams a multipart/form-data request body to a temporary file instead of building it in memory.
 * The form fields come first, then the file at filePath, copied in 64 KB chunks under the part
 * name "file", then the closing boundary. The caller receives a MultipartBody with the temp file
 * path, the Content-Type value carrying the boundary, and the byte length. It must Dispose that
 * body to delete the file after the upload. Any failure while writing removes the partial file and
 * yields null, as does a missing source file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App.Capture
{
    internal static class MultipartBuilder
    {
        private const int CopyBufferBytes = 64 * 1024;
        private const string FileFieldName = "file";

        /// <summary>
        /// Returns null when filePath is null, empty or not an existing file. The temp file goes
        /// into tempDirectory, or beside the source file when tempDirectory is null or empty.
        /// </summary>
        internal static MultipartBody BuildMultipart(
            string filePath,
            IReadOnlyDictionary<string, string> formFields,
            string outputFileName,
            string outputContentType,
            string tempDirectory)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            // The GUID in "N" form adds 32 hex digits without hyphens after the fixed prefix. This
            // makes each boundary unique per call and unlikely to occur inside the copied file
            // bytes.
            string boundary = "DalneRen" + Guid.NewGuid().ToString("N");
            string tempPath = Path.Combine(
                string.IsNullOrEmpty(tempDirectory) ? Path.GetDirectoryName(filePath) : tempDirectory,
                "multipart_" + Guid.NewGuid().ToString("N") + ".bin");

            try
            {
                using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferBytes))
                {
                    if (formFields != null)
                    {
                        foreach (var field in formFields)
                        {
                            // Fields with a null or empty name are skipped, and a null value is
                            // written as an empty part body.
                            if (string.IsNullOrEmpty(field.Key)) continue;
                            WriteAscii(output, "--" + boundary + "\r\n");
                            // Header text and values are encoded as UTF-8, while the boundary
                            // lines use ASCII.
                            WriteUtf8(output, "Content-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n");
                            WriteUtf8(output, field.Value ?? string.Empty);
                            WriteAscii(output, "\r\n");
                        }
                    }

                    WriteAscii(output, "--" + boundary + "\r\n");
                    WriteUtf8(output,
                        "Content-Disposition: form-data; name=\"" + FileFieldName + "\"; filename=\"" + outputFileName + "\"\r\n" +
                        "Content-Type: " + outputContentType + "\r\n\r\n");

                    // FileShare.Read lets other readers keep the source file open while it is
                    // copied.
                    using (var input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferBytes))
                    {
                        byte[] buffer = new byte[CopyBufferBytes];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                        }
                    }

                    // The leading CRLF ends the file part, and the trailing "--" after the
                    // boundary marks it as the last part.
                    WriteAscii(output, "\r\n--" + boundary + "--\r\n");
                    output.Flush();
                }

                // The length is read after the using block has closed the stream, so every written
                // byte is counted.
                return new MultipartBody
                {
                    filePath = tempPath,
                    contentType = "multipart/form-data; boundary=" + boundary,
                    contentLength = new FileInfo(tempPath).Length,
                };
            }
            catch (Exception)
            {
                // Errors while deleting are swallowed so the caller still gets null rather than an
                // exception.
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch (Exception)
                {
                }

                return null;
            }
        }

        private static void WriteAscii(Stream stream, string value)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteUtf8(Stream stream, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        internal sealed class MultipartBody : IDisposable
        {
            public string filePath;
            public string contentType;
            public long contentLength;

            /// <summary>
            /// Deletes the temp file, ignoring IO errors. It then clears filePath, so a second
            /// Dispose returns immediately.
            /// </summary>
            public void Dispose()
            {
                if (string.IsNullOrEmpty(filePath)) return;

                try
                {
                    if (File.Exists(filePath)) File.Delete(filePath);
                }
                catch (Exception)
                {
                }

                filePath = null;
            }
        }
    }
}
