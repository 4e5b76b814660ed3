/*
 * Streams a multipart upload body into a temporary file and records percent done in a shared
 * concurrent dictionary keyed by the upload GUID. It then renames the file to the name taken from
 * the part header. RegisterHandler runs on the uploading request, while CheckProgress can be
 * called from other requests meanwhile to read the latest value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Web;

namespace FileUpload
{
    public static class CFileUpload
    {
        private static IDictionary<Guid, int> requests = new ConcurrentDictionary<Guid, int>();

        public static void RegisterHandler(HttpRequest request, string path)
        {
            // Everything after the first '=' in the query string is taken as the GUID. A value
            // that is not a GUID makes Guid.Parse throw.
            Guid reqGuid = Guid.Parse(request.Url.Query.Substring(request.Url.Query.IndexOf("=") + 1));
            String tempFileName = reqGuid.ToString() + "1";
            String filePath = path + @"\" + reqGuid.ToString();
            Directory.CreateDirectory(filePath);
            String completeFilePath = filePath + @"\" + tempFileName;
            String headerContent = null;
            String filename;
            // Length of the closing boundary line, which is cut off the end of the file; a
            // 20-character boundary gives 2+2+20+2+2 = 28 bytes.
            int closingBoundaryLength = ("\r\n--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + "boundary=".Length) + "--\r\n").Length;

            // A second upload with an already registered GUID throws here.
            if (requests.ContainsKey(reqGuid))
                throw new Exception();
            requests.Add(new KeyValuePair<Guid, int>(reqGuid, 0));

            using (Stream stream = request.GetBufferlessInputStream())
            {
                using (FileStream fs = new FileStream(completeFilePath, FileMode.OpenOrCreate))
                {
                    long contentLength = Int64.Parse(request.Headers["Content-Length"]);
                    int bufferSize = 65536;
                    // n full 64 KB blocks are read, then one last pass reads the remainder; a
                    // 200000-byte body gives n = 3 and four passes.
                    int n = (int)(contentLength / bufferSize);
                    byte[] buffer = new byte[bufferSize];
                    int index = 0; 
                    for (int i = 0; i <= n; i++)
                    {
                        if (i < n)
                        {
                            ReadBlock(stream, buffer);
                            index += bufferSize;
                        }
                        else {
                            buffer = new byte[(int)stream.Length - index];
                            ReadBlock(stream, buffer); 
                        }
                         
                        int from = 0; 
                        int to = buffer.Length;
                        
                        if (i == 0) {
                            // Looks for the first blank line, meaning two CRLF pairs in a row,
                            // which ends the part headers. File bytes start right after it, and
                            // the header text is kept for the filename.
                            int contNewLinesHeader = 0;
                            bool prima = false;
                            for (int j = 0; j < buffer.Length; j++)
                            {
                                if (buffer[j] == 13)
                                {
                                    prima = true;
                                }
                                else if (prima && buffer[j] == 10)
                                {
                                    contNewLinesHeader++;
                                    if (contNewLinesHeader == 2)
                                    {
                                        from = j + 1;
                                        headerContent = Encoding.ASCII.GetString(buffer, 0, from);
                                        to = buffer.Length - from;
                                        break;
                                    } 
                                    prima = false;
                                    
                                } else {
                                    prima = false;
                                    contNewLinesHeader = 0;
                                }
                            }
                        }

                        // rest is the number of bytes after this block. When fewer than the
                        // closing boundary remain, the overlap is cut from the end of what gets
                        // written.
                        int rest = (int)stream.Length - buffer.Length - i * bufferSize;
                        if (rest < closingBoundaryLength)
                            to -= Math.Min(closingBoundaryLength - rest, buffer.Length);

                        fs.Write(buffer, from, to);

                        // Works out to (i+1)/(n+1)·100, truncated, so the 200000-byte example
                        // reports roughly 25, 50, 75 and 100.
                        requests[reqGuid] = (int)((i + 1) * ((float)contentLength / (n + 1)) / contentLength * 100f);
                    }
                    int startFilename = headerContent.IndexOf("filename=\"") + "filename=\"".Length;
                    int endFilename = headerContent.Substring(startFilename).IndexOf("\"");
                    // Path.GetFileName drops any directory part the client put inside
                    // filename="...".
                    filename = Path.GetFileName(headerContent.Substring(startFilename, endFilename));
                }
            }
            File.Move(completeFilePath, completeFilePath.Replace(tempFileName, filename));
        }

        private static void ReadBlock(Stream stream, byte[] buffer)
        {
            int read = 0, count;
            // Read can return fewer bytes than asked for, so this loops until the buffer is full
            // or the stream ends.
            while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
                read += count;
        }

        public static int CheckProgress(Guid id)
        {
            // -1 marks a GUID with no registered upload.
            if (requests.ContainsKey(id))
                return requests[id];
            else
                return -1;
        }
    }
}
