using System;
using System.Text;
using System.Threading;
using RabbitMQ.Client.Events;
using RabbitTV;

var url = args.Length > 0 ? args[0] : "amqp://guest:guest@localhost:5672/";
var queue = "rabbittv_example";
var rabbit = new cRabbitMQ(url, queue, queue, 60000);

rabbit.SendMessageTV(cRabbitMQ.TypeMessage.On);
rabbit.SendMessageGeneric("Saludo", "hola");
Console.WriteLine("Read: " + rabbit.ReadMessageGeneric());
Console.WriteLine("Read: " + rabbit.ReadMessageGeneric());

var listener = new PrintingListener();
listener.Start(url, queue);
rabbit.SendMessageTV(cRabbitMQ.TypeMessage.ChangeHDMI1);
Thread.Sleep(1000);
listener.Stop();

class PrintingListener : BaseMessageListener
{
    public override void ConsumerOnReceived(object sender, BasicDeliverEventArgs ea)
    {
        Console.WriteLine("Listener: " + ea.BasicProperties.Type + " " + Encoding.UTF8.GetString(ea.Body));
    }
}
