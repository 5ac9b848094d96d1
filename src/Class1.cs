/*
 * Wraps a RabbitMQ broker address and two queue names so callers can send TV control commands or
 * generic text, and read text messages back. Sending opens a new connection for each call,
 * declares a direct exchange, a durable queue and a binding all named after QueueWrite, and
 * publishes a persistent UTF-8 body with the command in the Type property and an expiry taken from
 * TimeDestruc. Reading either pulls one message from QueueRead or subscribes a consumer, and
 * delivered text is written to a daily log file under the application base directory.
 * BaseMessageListener keeps one connection and channel open from Start to Stop and hands each
 * delivery to a subclass handler. Most public methods of cRabbitMQ catch failures and rethrow them
 * as ArgumentException carrying only the original message.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;


namespace RabbitTV
{
    public class EmptyPlaceholder
    {
    }


    public class cRabbitMQ
    {
        private string _url;
        private string _QueueWrite;
        private string _QueueRead;
        /// <summary>
        /// Sent as the per-message Expiration, which RabbitMQ reads as milliseconds; for example
        /// 30000 drops a message left unconsumed on the queue for 30 seconds.
        /// </summary>
        private int _TimeDestruc;

        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        public string QueueWrite
        {
            get
            {
                return _QueueWrite;
            }
            set
            {
                _QueueWrite = value;
            }
        }


        public string QueueRead
        {
            get
            {
                return _QueueRead;
            }
            set
            {
                _QueueRead = value;
            }
        }


        public int TimeDestruc
        {
            get
            {
                return _TimeDestruc;
            }
            set
            {
                _TimeDestruc = value;
            }
        }


        /// <summary>
        /// The parameters share names with the fields, so the values are stored through the
        /// properties via this.
        /// </summary>
        public cRabbitMQ(string url, string _QueueWrite, string _QueueRead, int timeDestruction)
        {
            this.Url = url;
            this.QueueRead = _QueueRead;
            this.QueueWrite = _QueueWrite;
            this.TimeDestruc = timeDestruction;
        }


        /// <summary>
        /// Each defined value maps to one fixed Type and body pair in the private methods; a value
        /// cast from any other number reaches the default branch of SendMessageTV.
        /// </summary>
        public enum TypeMessage
        {
            On = 1,
            Off = 2,
            ChangeHDMI1 = 3,
            ChangeHDMI2 = 4,
            ChangeHDMI3 = 5,
            ChangeHDMI4 = 6
        }


        /// <summary>
        /// Returns false without contacting the broker for an undefined value; otherwise it returns
        /// true after publishing, or throws ArgumentException.
        /// </summary>
        public bool SendMessageTV(TypeMessage TipoMensaje)
        {

            try
            {
                switch (TipoMensaje)
                {
                    case TypeMessage.On:
                        return onTV();
                    case TypeMessage.Off:
                        return offTV();
                    case TypeMessage.ChangeHDMI1:
                        return changeHDMI1();
                    case TypeMessage.ChangeHDMI2:
                        return changeHDMI2();
                    case TypeMessage.ChangeHDMI3:
                        return changeHDMI3();
                    case TypeMessage.ChangeHDMI4:
                        return changeHDMI4();
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {

                throw new ArgumentException(ex.Message);

            }

        }

        /// <summary>
        /// The type string goes into the message Type property; a null Body is replaced with a
        /// fixed default text before encoding.
        /// </summary>
        public bool SendMessageGeneric(string type, string Body)
        {

            try
            {
                return SendBodyMessageRabbit(type, Body);
            }
            catch (Exception ex)
            {

                throw new ArgumentException(ex.Message);

            }

        }

        public string ReadMessageGeneric()
        {

            try
            {
                // Every read builds its own factory and connection from Url, and the using blocks
                // close them before the method returns.
                var factory = new ConnectionFactory();
                factory.Uri = new Uri(this.Url);
                var message = "aaa";
                using (var connection = factory.CreateConnection())
                using (var channel = connection.CreateModel())
                {

                    {
                        string queueName = _QueueRead;
                        // Declared as durable, non-exclusive and not auto-deleted, so a missing
                        // queue is created first; declaring an existing queue with different
                        // settings fails and surfaces as ArgumentException.
                        channel.QueueDeclare(queueName, true, false, false, null);
                        // With autoAck set, the broker removes the message as soon as it is
                        // fetched, even if decoding fails afterwards.
                        BasicGetResult resultado = channel.BasicGet(_QueueRead, true);
                        // A null result means the queue held nothing at that moment; the method
                        // does not wait for a message.
                        if (resultado == null) return "";

                        var body = resultado.Body;
                        message = Encoding.UTF8.GetString(body);

                        return message;
                    }


                }
            }
            catch (Exception ex)
            {

                throw new ArgumentException(ex.Message);

            }
        }

        /// <summary>
        /// The queue is not declared here, so it must already exist, and the returned task stays
        /// pending until a message arrives, since no timeout is set.
        /// </summary>
        public async Task<string> ReadMessageGenericAsync()
        {

            try
            {
                var factory = new ConnectionFactory();
                factory.Uri = new Uri(this.Url);
                var message = "aaa";
                using (var connection = factory.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    {
                        string queueName = _QueueRead;
                        // Continuations run asynchronously so the awaiting code, which then
                        // disposes the channel and connection, does not run inside the Received
                        // handler on the consumer's dispatch thread.
                        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        var consumer = new EventingBasicConsumer(channel);
                        consumer.Received += (model, ea) =>
                        {
                            var body = ea.Body;
                            message = Encoding.UTF8.GetString(body);
                            LogLoginDay("*************");
                            LogLoginDay(DateTime.Now.ToString() + ": " + message);
                            LogLoginDay("*************");
                            // The completion check limits the acknowledgement to the first
                            // delivery, and TrySetResult keeps a later delivery from replacing the
                            // result already set.
                            if (!received.Task.IsCompleted) channel.BasicAck(ea.DeliveryTag, false);
                            received.TrySetResult(message);
                        };
                        // BasicConsume returns before any delivery arrives, so the first delivery
                        // is awaited before the using blocks close the connection. Only that one is
                        // acknowledged; a later unacknowledged delivery is requeued when the channel closes.
                        channel.BasicQos(0, 1, false);
                        // With autoAck off, the message stays on the queue until the BasicAck in
                        // the handler.
                        channel.BasicConsume(queueName, false, consumer);
                        return await received.Task;
                    }


                }
            }
            catch (Exception ex)
            {

                throw new ArgumentException(ex.Message);

            }
        }

        /// <summary>
        /// Returns the consumer tag as soon as the subscription is registered, not message text;
        /// the connection and channel stay open afterwards, and each delivery is auto-acknowledged
        /// and only logged.
        /// </summary>
        public async Task<string> ReadMessageGenericAsync2()
        {

            try
            {
                var factory = new ConnectionFactory();
                factory.Uri = new Uri(this.Url);
                var message = "aaa";
                var connection = factory.CreateConnection();
                var channel = connection.CreateModel();
                string queueName = _QueueRead;
                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += (model, ea) =>
                {
                    var body = ea.Body;
                    message = Encoding.UTF8.GetString(body);
                    LogLoginDay("*************");
                    LogLoginDay(DateTime.Now.ToString() + ": " + message);
                    LogLoginDay("*************");
                };
                string consumerTag = channel.BasicConsume(queueName, true, consumer);
                return consumerTag;
            }
            catch (Exception ex)
            {

                throw new ArgumentException(ex.Message);

            }
        }


        /// <summary>
        /// Synchronized on a static method locks on the type itself, so calls from every instance
        /// and thread are serialized.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void LogLoginDay(string texto)
        {
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            // The name uses day-month-year, so a new file starts each calendar day.
            string nameFile = DateTime.Now.ToString("dd-MM-yyyy") + ".txt";

            string logPath = System.IO.Path.Combine(path, nameFile);

            if (!(System.IO.Directory.Exists(path)))
                System.IO.Directory.CreateDirectory(path);

            System.IO.StreamWriter file = null;

            // A new file is created if none exists, otherwise the line is appended. Calls from
            // consumer threads run one at a time, so they do not open the same file together.
            if (!(System.IO.File.Exists(logPath)))
                file = new System.IO.StreamWriter(logPath);
            else
                file = System.IO.File.AppendText(logPath);

            // Each line gets its own timestamp, in addition to any timestamp the caller put in the
            // text.
            file.WriteLine("Fecha: " + DateTime.Now.ToString() + " | Console: " + texto);
            file.Close();
        }




        #region Privates methods

        /// <summary>
        /// Each helper pairs a fixed Type value with a fixed body and publishes through
        /// SendBodyMessageRabbit.
        /// </summary>
        private bool offTV()
        {
            return SendBodyMessageRabbit("Off_TV", "Apagando");
        }
        private bool onTV()
        {
            return SendBodyMessageRabbit("On_TV", "Encendiendo");
        }
        private bool changeHDMI1()
        {
            return SendBodyMessageRabbit("change_HDMI1", "change HMDI 1");
        }
        private bool changeHDMI2()
        {
            return SendBodyMessageRabbit("change_HDMI2", "change HMDI 2");
        }
        private bool changeHDMI3()
        {
            return SendBodyMessageRabbit("change_HDMI3", "change HMDI 3");
        }
        private bool changeHDMI4()
        {
            return SendBodyMessageRabbit("change_HDMI4", "change HMDI 4");
        }
        /// <summary>
        /// The exchange, queue and routing key all use the QueueWrite name and are declared on
        /// every call, which is harmless when they already exist with the same settings.
        /// </summary>
        private bool SendBodyMessageRabbit(string type, string Body)
        {
            try
            {
                var factory = new ConnectionFactory();
                factory.Uri = new Uri(this.Url);
                using (var connection = factory.CreateConnection())
                using (var channel = connection.CreateModel())
                {

                    {
                        string exchangeName = _QueueWrite;
                        string queueName = _QueueWrite;
                        string routingKey = _QueueWrite;
                        channel.ExchangeDeclare(exchangeName, "direct");
                        channel.QueueDeclare(queueName, true, false, false, null);
                        channel.QueueBind(queueName, exchangeName, routingKey, null);
                        var body = Encoding.UTF8.GetBytes(Body == null ? "Ejecutando..." : Body);

                        var properties = channel.CreateBasicProperties();
                        properties.ContentType = "text/plain";
                        // Delivery mode 2 marks the message persistent, so the durable queue keeps
                        // it across a broker restart unless it expires first.
                        properties.DeliveryMode = 2;
                        // The command travels in the message Type property, not in the body.
                        properties.Type = type;
                        properties.Expiration = TimeDestruc.ToString();
                        channel.BasicPublish(exchangeName, routingKey, properties, body);
                    }

                }

                // True only means no exception was raised during the publish; publisher confirms
                // are not enabled on this channel.
                return true;
            }
            catch (Exception ex)
            {

                throw ex;

            }
        }
        #endregion


    }

    /// <summary>
    /// Subclasses supply ConsumerOnReceived; Start must be called before Stop, and the instance
    /// owns the connection and channel in between.
    /// </summary>
    public abstract class BaseMessageListener
    {
        private IModel channel;
        private IConnection connection;

        protected BaseMessageListener()
        {
        }

        public abstract void ConsumerOnReceived(object sender, BasicDeliverEventArgs ea);

        public void Start(string Url, string queueName)
        {
            var factory = new ConnectionFactory { Uri = new Uri(Url) };
            connection = factory.CreateConnection();
            channel = connection.CreateModel();
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += ConsumerOnReceived;
            // With autoAck set, each message is removed from the queue on delivery, whether or not
            // the handler succeeds; the queue is not declared here.
            channel.BasicConsume(queueName, true, consumer);
        }

        /// <summary>
        /// Before Start both fields are null, so calling Stop first throws NullReferenceException.
        /// </summary>
        public void Stop()
        {
            // The channel is closed with the success reply code before its connection.
            channel.Close(RabbitMQ.Client.Framing.Constants.ReplySuccess, "Cerrado");
            connection.Close();
        }
    }
}
