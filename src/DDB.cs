/*
 * Sends collected report text to an Amazon SQS queue and declares the XML-RPC contract of the
 * driver database service. SendReport first honours the UsageData opt-out. It then finds the queue
 * by listing queue URLs and sends the text, compressed by Zip, as the message body. Its boolean
 * result tells the caller whether stored reports may be discarded.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Compression;
using CookComputing.XmlRpc;
using Amazon;
using Amazon.SQS;
using Amazon.SQS.Model;

using Ixledor;
using Microsoft.Win32;

namespace Ixledor.DriverDbClient
{
    [System.Reflection.Obfuscation(Feature = "xml serializable", Exclude = false)]
    public class dddata
    {
        public dddata() { }
        public int rating;
        public int link;
        public driver driver;
        public string url;
        public string note;
    }

    /// <summary>
    /// Each attribute maps a call to a remote XML-RPC method name, and client_key travels with
    /// every call.
    /// </summary>
    public interface IDriverDbAPI
    {
        [XmlRpcMethod("ddb_api.get_best_driver")]
        dddata GetBestDriver(string client_key, device dev);

        [XmlRpcMethod("ddb_api.get_alt_driver")]
        dddata GetAltDriver(string client_key, device dev, Int32 link);

        [XmlRpcMethod("ddb_api.get_current_quality")]
        Int32 GetCurrentQuality(string client_key);

        [XmlRpcMethod("ddb_api.get_report_new_settings")]
        string GetReportNewSettings(string client_key, device dev);
    }

    public partial class DDB : IDriverDbAPI
    {
        /// <summary>
        /// Credentials handed to the SQS client factory in SendReport.
        /// </summary>
        private const string AWSAccessKey = "AWS_ACCESS_KEY_PLACEHOLDER";
        private const string AWSSecretKey = "AWS_SECRET_KEY_PLACEHOLDER";

        /// <summary>
        /// Encodes value as UTF-8, raw-deflates it, XORs every compressed byte with 0x98 and
        /// returns Base64 text. A reader must Base64-decode, undo the XOR and inflate, in that
        /// order.
        /// </summary>
        private static string Zip(string value) {
            //Transform string into byte[]
            byte[] byteArray = new UTF8Encoding().GetBytes(value);

            var returnvalue = "";
            using (var outStream = new MemoryStream())
            {
                // leaveOpen is true so outStream survives zipStream.Close. Close must come before
                // the read because it flushes the final compressed block.
                using (var zipStream = new DeflateStream(outStream, CompressionMode.Compress, true))
                {
                    zipStream.Write(byteArray, 0, byteArray.Length);
                    zipStream.Close();

                    byte[] output = new byte[outStream.Length];
                    outStream.Seek(0, SeekOrigin.Begin);
                    outStream.Read(output, 0, (int)outStream.Length);
                    for (int i = 0; i < output.Length; i++)
                    {
                        output[i] = (byte) (output[i] ^ 0x98);
                    }
                    returnvalue = Convert.ToBase64String(output);
                }
            }

            return returnvalue;
        }

        /// <summary>
        /// Opted out only when UsageData is exactly "0". A missing value or any other text allows
        /// reporting.
        /// </summary>
        private static bool DoNotTrack()
        {
            string value = Library.Registry.ReadString(Registry.LocalMachine, @"SOFTWARE\Ixledor", "UsageData");
            if (!String.IsNullOrEmpty(value) && value.Equals("0"))
                return true;

            return false;
        }

        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DDB));

        /// <summary>
        /// Returns true without sending when the user opted out, so the caller still clears its
        /// stored reports. Returns false when no queue is found or the send fails, leaving the
        /// reports for a later attempt.
        /// </summary>
        public bool SendReport(string reportText)
        {
            if (DoNotTrack())
                return true;

            IAmazonSQS sqs = Amazon.AWSClientFactory.CreateAmazonSQSClient(AWSAccessKey, AWSSecretKey);

            string queueUrl = null;
            try
            {
                ListQueuesRequest listQueuesRequest = new ListQueuesRequest();

                ListQueuesResponse listQueuesResponse = sqs.ListQueues(listQueuesRequest);

                log.Debug("Printing list of Amazon SQS queues.\n");
                if (listQueuesResponse.ListQueuesResult != null)
                {
                    ListQueuesResult listQueuesResult = listQueuesResponse.ListQueuesResult;

                    // Each URL containing "DDB" overwrites the previous one, so the last such URL
                    // listed is the one used.
                    foreach (string queueURL in listQueuesResult.QueueUrls)
                    {
                        log.Debug("  QueueUrl: " + queueURL);
                        if (queueURL.Contains("DDB"))
                        {
                            queueUrl = queueURL;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("problem listing queues", e);
            }
            // Also reached when listing threw, because that catch only logs.
            if (String.IsNullOrEmpty(queueUrl))
            {
                log.Error("could not find queue url");
                return false;
            }


            log.Info("report text:\n" + reportText);
            string queueData = Zip(reportText);

            try
            {
                var sReq = new SendMessageRequest();
                sReq.QueueUrl = queueUrl;
                sReq.MessageBody = queueData;
                sqs.SendMessage(sReq);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
            log.Debug("sent report");
            return true;


        }
    }
}
