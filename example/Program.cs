/*
 * Runs a client against an in-process MachineServer over loopback: the server starts, a
 * MachineConnection connects, its Configuration is printed, and then two commands are sent and
 * their replies printed. The message structs are tagged with NetCommand codes. MachineConnection
 * registers HelloParser for the hello code and a DefaultResponseParser for code 10, while code 11
 * has no parser, so Main casts that reply to UnknownMessage and decodes its raw body itself.
 * Response types of 1000 or more are treated as asynchronous.
 */
using System;
using System.Net;
using System.Text;
using BulletTime.Network;
using BulletTime.Network.DataContracts;
using BulletTime.Network.DataContracts.Responses;
using BulletTime.Services;
using BulletTime.Stubs;

namespace BulletTime.Example
{
    [NetCommand(Program.HelloRequest)]
    public struct Hello
    {
        public int ClientVersion;
    }

    [NetCommand(10)]
    public struct SetExposure
    {
        public int CameraId;
        public double Exposure;
    }

    [NetCommand(11, isVariableLength: true)]
    public struct SetCameraName
    {
        [NetProperty(0)] public int CameraId;
        [NetProperty(1, AsciiEncoding = true)] public string Name;
    }

    public class HelloParser : IResponseParser<ServerConfigurationBase>
    {
        public object Parse(byte[] readBuffer, uint headerBodySize, ServerConfigurationBase serverConfiguration, object userData)
        {
            // Expected body: bytes 0–3 machine id, 4–19 the instance GUID, 20–23 cluster size, so
            // at least 24 bytes; ints are read in host byte order and headerBodySize is not
            // checked.
            var instanceId = new byte[16];
            Array.Copy(readBuffer, 4, instanceId, 0, 16);
            return new ServerConfigurationBase
            {
                MachineId = BitConverter.ToInt32(readBuffer, 0),
                InstanceId = new Guid(instanceId),
                MachinesInCluster = BitConverter.ToInt32(readBuffer, 20)
            };
        }
    }

    public class MachineConnection : MachineConnectionBase<ServerConfigurationBase>
    {
        public MachineConnection() : base(new DummyLocalizationService())
        {
            RegisterResponseParser(Program.HelloRequest, new HelloParser());
            RegisterResponseParser(10, new DefaultResponseParser<SetExposure, ServerConfigurationBase>());
        }

        protected override bool IsAsyncResponse(NetResponseHeader header)
        {
            return header.ResponseType >= 1000;
        }

        public override object BuildHelloRequest()
        {
            return new Hello { ClientVersion = 1 };
        }
    }

    public static class Program
    {
        public const int HelloRequest = 1;

        public static void Main()
        {
            // Port 0 is passed here; the client later takes the port to connect to from
            // server.Port.
            using (var server = new MachineServer(0, HelloRequest) { MachineId = 2, MachinesInCluster = 3 })
            {
                server.Start();
                var connection = new MachineConnection();
                connection.Connect(new IPEndPoint(IPAddress.Loopback, server.Port));
                var configuration = connection.Configuration;
                Console.WriteLine($"Configuration: machine {configuration.MachineId} of {configuration.MachinesInCluster}, instance {configuration.InstanceId}");

                var exposure = (SetExposure) connection.SendCommand(new SetExposure { CameraId = 4, Exposure = 0.02 }, null).Result;
                Console.WriteLine($"SetExposure reply: camera {exposure.CameraId}, exposure {exposure.Exposure}");

                var name = (UnknownMessage) connection.SendCommand(new SetCameraName { CameraId = 4, Name = "Left" }, null).Result;
                // Body is the 4-byte camera id, the name, then one trailing byte: for "Left" it is
                // 9 bytes, and 9 - 5 = 4 name bytes are read from offset 4.
                Console.WriteLine($"SetCameraName reply: command {name.Command}, camera {BitConverter.ToInt32(name.Body, 0)}, name \"{Encoding.ASCII.GetString(name.Body, 4, name.Body.Length - 5)}\"");
                connection.Close();
            }
        }
    }
}
