using Newtonsoft.Json;

namespace Ixrovik.Models
{
}
