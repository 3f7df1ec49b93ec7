/*
 * Checks the two template operations: GetData echoes the number it receives, and
 * GetDataUsingDataContract appends Suffix to StringValue only when BoolValue is true.
 */
using Xunit;

namespace Wcf_PelsaTixMovilApi.Tests
{
    public class PlantillaTests
    {
        [Fact]
        public void GetDataDevuelveElValorRecibido()
        {
            Assert.Contains("You entered: 5", Servicio.Post("GetData", "5"));
        }

        [Fact]
        public void GetDataUsingDataContractAgregaSufijoSoloConBoolValue()
        {
            // Both answers come back as XML text, so they are matched as plain strings.
            Assert.Contains("<StringValue>Hola Suffix</StringValue>", Servicio.Post("GetDataUsingDataContract", "{\"BoolValue\":true,\"StringValue\":\"Hola \"}"));
            Assert.Contains("<StringValue>Hola </StringValue>", Servicio.Post("GetDataUsingDataContract", "{\"BoolValue\":false,\"StringValue\":\"Hola \"}"));
        }
    }
}
