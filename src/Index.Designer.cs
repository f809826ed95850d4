#pragma warning disable 1591
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TeldeVo
{
    internal static class XmlExtensions
    {
        public static string AttributeValue(this IEnumerable<XElement> source, XName name)
        {
            foreach (XElement element in source)
            {
                return (string)element.Attribute(name);
            }
            return null;
        }

        public static string AttributeValue(this XElement source, XName name)
        {
            return (string)source.Attribute(name);
        }
    }

    public class Index : global::System.ServiceProcess.ServiceBase
    {
        private MQTTnet.Server.IMqttServer mqttServer = null;
        public static System.Xml.Linq.XElement config;
        private System.ComponentModel.IContainer components;

        public Index()
        {
            InitializeComponent();
        }


        protected override void OnStart(string[] args)
        {
            string appPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string appDir = appPath.Remove(appPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

            config = System.Xml.Linq.XElement.Load($@"{appDir}/Config.xml");
            MainAsync().Wait();
        }
        //入口
        public async System.Threading.Tasks.Task MainAsync()
        {
            //如果服务器为空则重新注册/初始化服务
            if (mqttServer == null)
            {
                MQTTnet.Server.MqttServerOptionsBuilder options = new MQTTnet.Server.MqttServerOptionsBuilder().WithConnectionBacklog(100).WithDefaultEndpointPort(Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(config.Elements("server").AttributeValue("port"))).WithConnectionValidator(ValidatingMqttClients());

                mqttServer = new MQTTnet.MqttFactory().CreateMqttServer();

                mqttServer.ApplicationMessageReceived += MqttServer_ApplicationMessageReceived;
                mqttServer.ClientConnected += MqttServer_ClientConnected;
                mqttServer.ClientDisconnected += MqttServer_ClientDisconnected;
                //服务器监听功能
                await mqttServer.StartAsync(options.Build());
                System.Diagnostics.Debug.WriteLine("服务启动成功！");
            }

            //启动日志输出
            MQTTnet.Diagnostics.MqttNetGlobalLogger.LogMessagePublished += MqttNetTrace_TraceMessagePublished;


        }


        //客户端已连接
        private void MqttServer_ClientConnected(object sender, MQTTnet.Server.MqttClientConnectedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"客户端[{e.ClientId}]已连接");

        }

        //客户端已断开连接
        private void MqttServer_ClientDisconnected(object sender, MQTTnet.Server.MqttClientDisconnectedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"客户端[{e.ClientId}]已断开连接！");

        }

        //接收到客户端消息
        private void MqttServer_ApplicationMessageReceived(object sender, MQTTnet.MqttApplicationMessageReceivedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("### RECEIVED APPLICATION MESSAGE ###");
            System.Diagnostics.Debug.WriteLine($"客户端[{e.ClientId}]>>");
            System.Diagnostics.Debug.WriteLine($"+ Topic = {e.ApplicationMessage.Topic}");
            System.Diagnostics.Debug.WriteLine($"+ Payload = {System.Text.Encoding.UTF8.GetString(e.ApplicationMessage.Payload)}");
            System.Diagnostics.Debug.WriteLine($"+ QoS = {e.ApplicationMessage.QualityOfServiceLevel}");
            System.Diagnostics.Debug.WriteLine($"+ Retain = {e.ApplicationMessage.Retain}");


        }

        //输出日志
        private void MqttNetTrace_TraceMessagePublished(object sender, MQTTnet.Diagnostics.MqttNetLogMessagePublishedEventArgs e)
        {
            var message = $">> [{e.TraceMessage.Timestamp:O}] [{e.TraceMessage.ThreadId}] [{e.TraceMessage.Source}] [{e.TraceMessage.Level}]: {e.TraceMessage.Message}";
            if (e.TraceMessage.Exception != null)
            {
                message += System.Environment.NewLine + e.TraceMessage.Exception.ToString();
            }


            System.Diagnostics.Debug.WriteLine(message);

        }

        //发布消息
        private async System.Threading.Tasks.Task Publish(string topic,string msg)
        {
            if (string.IsNullOrEmpty(topic))
            {
                throw new System.Exception("发布主题不能为空！");
            }
            var applicationMessage = new MQTTnet.MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(msg).WithAtMostOnceQoS().WithRetainFlag().Build();
            await mqttServer.PublishAsync(applicationMessage);
        }
        //订阅
        private async System.Threading.Tasks.Task Subscribe(string clientId, string topic)
        {
            if (string.IsNullOrEmpty(topic))
            {
                System.Diagnostics.Debug.WriteLine("订阅主题不能为空！");
                return;
            }
            var topicFilters = new System.Collections.Generic.List<MQTTnet.TopicFilter> { new MQTTnet.TopicFilterBuilder().WithTopic(topic).WithAtMostOnceQoS().Build() };

            await mqttServer.SubscribeAsync(clientId, topicFilters);
            System.Diagnostics.Debug.WriteLine($"已订阅[{topic}]主题{System.Environment.NewLine}");
        }

        private async System.Threading.Tasks.Task EndMqttServerAsync()
        {
            if (mqttServer != null)
            {
               await mqttServer.StopAsync();
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("mqttserver=null");
            }
        }

        private System.Action<MQTTnet.Server.MqttConnectionValidatorContext> ValidatingMqttClients()
        {
            return c => { if (config.Elements("clients").Elements("client").Select(i => i.AttributeValue("id")).Contains(c.ClientId) == false)
                {
                    c.ReturnCode = MQTTnet.Protocol.MqttConnectReturnCode.ConnectionRefusedIdentifierRejected;
                }
                else
                {
                    if (config.Elements("clients").Elements("client").Where(i => i.AttributeValue("id") == c.ClientId && i.AttributeValue("username") == c.Username).Any(i => string.Compare(i.AttributeValue("password"), c.Password) == 0))
                    {
                        c.ReturnCode = MQTTnet.Protocol.MqttConnectReturnCode.ConnectionAccepted;
                    }
                    else
                    {
                        c.ReturnCode = MQTTnet.Protocol.MqttConnectReturnCode.ConnectionRefusedBadUsernameOrPassword;
                    }
                }
            };
        }


        protected override void OnStop()
        {
            EndMqttServerAsync().Wait();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        [System.MTAThread]
        [System.Diagnostics.DebuggerNonUserCode]
        public static void Main()
        {
            System.ServiceProcess.ServiceBase[] servicesToRun = new System.ServiceProcess.ServiceBase[] { new Index() };
            System.ServiceProcess.ServiceBase.Run(servicesToRun);
        }

        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
#pragma warning restore 1591
