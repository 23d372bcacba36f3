using Autofac;
using ScaAppClient;

namespace Peldera.MicroserviceCommunication.Mvc.Autofac
{
    public static class MicroserviceCommunicationRegistration
    {
        /// <summary>
        /// One connection to the cloud services for the whole run, so the token of the
        /// authentication reaches every service client.
        /// </summary>
        public static ContainerBuilder RegisterMicroserviceCommunication(this ContainerBuilder builder)
        {
            builder.RegisterType<ScaAppConnection>().AsSelf().SingleInstance();
            return builder;
        }
    }
}
