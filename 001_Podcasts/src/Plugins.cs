namespace Podcasts;

public class Resource : _Microsoft.Android.Resource.Designer.Resource
{
}
