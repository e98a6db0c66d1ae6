/*
 * Sends one string to an MSMQ queue as a recoverable message labelled LOGS.
 */
using System;
using System.Messaging;
using ELLERIX;

namespace ELLERIX
{
    public class clQueue
    {
        public void MSMQPush(string _cdrrecord)
        {

            string _Queuename = System.String.Empty;
            string _LABEL = System.String.Empty;

            MessageQueue msgQ = null;

            try
            {
                // The QUENE_NAME setting is read twice; when it is missing or empty, the local
                // private queue exception_logs is used.
                _Queuename = clGeneral.getCongigVal("QUENE_NAME") != "" ? clGeneral.getCongigVal("QUENE_NAME") : ".\\private$\\exception_logs";
                _LABEL = "LOGS";

                msgQ = new MessageQueue();
                msgQ.Path = _Queuename;
                Message MyMessage = new Message();

                MyMessage.Label = _LABEL;
                // MSMQ writes recoverable messages to disk so they survive a service or machine
                // restart.
                MyMessage.Recoverable = true;
                // The body is XML-serialized as a string, so readers need a formatter that accepts
                // string.
                MyMessage.Formatter = new XmlMessageFormatter(new System.Type[] { typeof(string) });
                MyMessage.Body = _cdrrecord;
                msgQ.Send(MyMessage);
                MyMessage.Dispose();



            }
            catch (Exception ex)
            {
                // Errors are rethrown with a "QUEUE EXCE::" prefix, and the finally block still
                // disposes the queue.
                throw new Exception("QUEUE EXCE::" + ex.Message);

            }
            finally
            {
                if (msgQ != null) msgQ.Dispose();

            }
        }


    }
}
