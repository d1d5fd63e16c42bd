using System;

namespace Podcasts.DataAccess;

public class NoMoreSpaceOnDeviceException : Exception
{
    public NoMoreSpaceOnDeviceException(string messsage, Exception innerException) : base(messsage, innerException)
    {

    }
}
