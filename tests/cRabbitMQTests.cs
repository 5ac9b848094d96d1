using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitTV;
using Xunit;

// One class, so its tests run one at a time and never write the log file together.
public class cRabbitMQTests
{
    static readonly string Url = Environment.GetEnvironmentVariable("RABBITMQ_URL") ?? "amqp://guest:guest@localhost:5672/";

    static string NewQueue() => "test_" + Guid.NewGuid().ToString("N");

    static string LogPath => Path.Combine(AppContext.BaseDirectory, "log", DateTime.Now.ToString("dd-MM-yyyy") + ".txt");

    static T OnChannel<T>(Func<IModel, T> action)
    {
        var factory = new ConnectionFactory { Uri = new Uri(Url) };
        using (var connection = factory.CreateConnection())
        using (var channel = connection.CreateModel())
            return action(channel);
    }

    static BasicGetResult Get(string queue) => OnChannel(channel => channel.BasicGet(queue, true));

    static void Declare(string queue) => OnChannel(channel => channel.QueueDeclare(queue, true, false, false, null));

    static bool Eventually(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    static bool LogHas(string text) => File.Exists(LogPath) && File.ReadAllText(LogPath).Contains(text);

    class Listener : BaseMessageListener
    {
        public readonly BlockingCollection<string> Bodies = new BlockingCollection<string>();

        public override void ConsumerOnReceived(object sender, BasicDeliverEventArgs ea) => Bodies.Add(Encoding.UTF8.GetString(ea.Body));
    }

    [Fact]
    public void SendMessageTV_PublishesTheCommandInTypeWithItsBodyAndExpiration()
    {
        var queue = NewQueue();
        var rabbit = new cRabbitMQ(Url, queue, NewQueue(), 60000);

        Assert.True(rabbit.SendMessageTV(cRabbitMQ.TypeMessage.On));
        Assert.True(rabbit.SendMessageTV(cRabbitMQ.TypeMessage.ChangeHDMI1));
        Assert.True(rabbit.SendMessageTV(cRabbitMQ.TypeMessage.ChangeHDMI3));
        Assert.False(rabbit.SendMessageTV((cRabbitMQ.TypeMessage)99));

        foreach (var (type, body) in new[] { ("On_TV", "Encendiendo"), ("change_HDMI1", "change HMDI 1"), ("change_HDMI3", "change HMDI 3") })
        {
            var message = Get(queue);
            Assert.Equal(type, message.BasicProperties.Type);
            Assert.Equal(body, Encoding.UTF8.GetString(message.Body));
            Assert.Equal("60000", message.BasicProperties.Expiration);
        }
        Assert.Null(Get(queue));
    }

    [Fact]
    public void SendMessageGeneric_PublishesTypeAndBody_NullBodyAsEjecutando()
    {
        var queue = NewQueue();
        var rabbit = new cRabbitMQ(Url, queue, NewQueue(), 60000);

        Assert.True(rabbit.SendMessageGeneric("Saludo", "hola"));
        Assert.True(rabbit.SendMessageGeneric("Vacio", null));

        var first = Get(queue);
        Assert.Equal("Saludo", first.BasicProperties.Type);
        Assert.Equal("hola", Encoding.UTF8.GetString(first.Body));
        Assert.Equal("Ejecutando...", Encoding.UTF8.GetString(Get(queue).Body));
    }

    [Fact]
    public void ReadMessageGeneric_ReadsTheReadQueueInOrderThenEmpty()
    {
        var queue = NewQueue();
        var writer = new cRabbitMQ(Url, queue, NewQueue(), 60000);
        var reader = new cRabbitMQ(Url, NewQueue(), queue, 60000);
        writer.SendMessageGeneric("t", "uno");
        writer.SendMessageGeneric("t", "dos");

        Assert.Equal("uno", reader.ReadMessageGeneric());
        Assert.Equal("dos", reader.ReadMessageGeneric());
        Assert.Equal("", reader.ReadMessageGeneric());
    }

    [Fact]
    public void TimeDestruc_ExpiresAnUnreadMessage()
    {
        var queue = NewQueue();
        new cRabbitMQ(Url, queue, NewQueue(), 200).SendMessageGeneric("t", "caduca");

        Thread.Sleep(1000);

        Assert.Null(Get(queue));
    }

    [Fact]
    public async Task ReadMessageGenericAsync_ReturnsTheDeliveredBody_LeavesTheNextQueued()
    {
        var queue = NewQueue();
        var writer = new cRabbitMQ(Url, queue, NewQueue(), 60000);
        writer.SendMessageGeneric("t", "hola");
        writer.SendMessageGeneric("t", "siguiente");
        var reader = new cRabbitMQ(Url, NewQueue(), queue, 60000);

        Assert.Equal("hola", await reader.ReadMessageGenericAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("siguiente", reader.ReadMessageGeneric());
    }

    [Fact]
    public async Task ReadMessageGenericAsync2_LogsLaterDeliveries_ThrowsOnMissingQueue()
    {
        var queue = NewQueue();
        Declare(queue);

        var tag = await new cRabbitMQ(Url, NewQueue(), queue, 60000).ReadMessageGenericAsync2();
        Assert.False(string.IsNullOrEmpty(tag));
        var body = "async2 " + Guid.NewGuid();
        new cRabbitMQ(Url, queue, NewQueue(), 60000).SendMessageGeneric("t", body);
        Assert.True(Eventually(() => LogHas(body)));

        await Assert.ThrowsAsync<ArgumentException>(() => new cRabbitMQ(Url, NewQueue(), NewQueue(), 60000).ReadMessageGenericAsync2());
    }

    [Fact]
    public void LogLoginDay_AppendsALinePerCall()
    {
        var text = "log " + Guid.NewGuid();

        cRabbitMQ.LogLoginDay(text);
        cRabbitMQ.LogLoginDay(text);

        var lines = File.ReadAllLines(LogPath).Where(line => line.EndsWith(" | Console: " + text)).ToList();
        Assert.Equal(2, lines.Count);
        Assert.All(lines, line => Assert.StartsWith("Fecha: ", line));
    }

    [Fact]
    public void BaseMessageListener_ReceivesUntilStopped()
    {
        var queue = NewQueue();
        Declare(queue);
        var writer = new cRabbitMQ(Url, queue, NewQueue(), 60000);
        var listener = new Listener();

        listener.Start(Url, queue);
        writer.SendMessageGeneric("t", "escuchado");
        Assert.True(listener.Bodies.TryTake(out var body, 5000));
        Assert.Equal("escuchado", body);
        listener.Stop();
        writer.SendMessageGeneric("t", "guardado");

        Assert.Equal("guardado", new cRabbitMQ(Url, NewQueue(), queue, 60000).ReadMessageGeneric());
        Assert.Empty(listener.Bodies);
    }

    [Fact]
    public void BaseMessageListener_StopLeavesAnotherListenerRunning()
    {
        var (first, second) = (NewQueue(), NewQueue());
        Declare(first);
        Declare(second);
        var (firstListener, secondListener) = (new Listener(), new Listener());
        firstListener.Start(Url, first);
        secondListener.Start(Url, second);

        firstListener.Stop();
        new cRabbitMQ(Url, second, NewQueue(), 60000).SendMessageGeneric("t", "sigue");

        Assert.True(secondListener.Bodies.TryTake(out var body, 5000));
        Assert.Equal("sigue", body);
        secondListener.Stop();
    }

    [Fact]
    public void BadUrl_ThrowsArgumentException()
    {
        var rabbit = new cRabbitMQ("not a uri", NewQueue(), NewQueue(), 60000);

        Assert.Throws<ArgumentException>(() => rabbit.SendMessageGeneric("t", "x"));
        Assert.Throws<ArgumentException>(() => rabbit.ReadMessageGeneric());
    }
}
