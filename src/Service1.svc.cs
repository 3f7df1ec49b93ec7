/*
 * Declares the WCF service contract for an HTTP API and one sample data contract. Most operations
 * are mapped by WebInvoke to POST routes that take a JSON request body and return a raw Stream, so
 * the implementing class writes each response body itself instead of WCF serializing a return
 * object. With the Bare body style the client posts the parameter object directly, not wrapped in
 * a property named after the parameter.
 */
using Bodega.LogicaNegocios;
using EntidadesPL.MODELO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Wcf_PelsaTixMovilApi
{
    // NOTA: puede usar el comando "Rename" del menú "Refactorizar" para cambiar el nombre de interfaz "IService1" en el código y en el archivo de configuración a la vez.
    [ServiceContract]
    public interface IService1
    {

        /// <summary>
        /// Carries no WebInvoke or WebGet attribute, so how it is reached over HTTP depends on the
        /// endpoint's behavior, not on this contract.
        /// </summary>
        [OperationContract]
        string GetData(int value);

        /// <summary>
        /// Takes and returns CompositeType, so unlike the Stream operations both directions go
        /// through the data contract serializer.
        /// </summary>
        [OperationContract]
        CompositeType GetDataUsingDataContract(CompositeType composite);

        // [Verbo Http (metodo), Lectura del flujo (metodo), Informacion que se lee (metodo), Verbo (metodo)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/verificarUsuario", RequestFormat = WebMessageFormat.Json,
             BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream verificarUsuario(VerificarUsuarioModel obj);

        /// <summary>
        /// Has no parameter, so nothing is bound from the request body, but clients still have to
        /// use POST to match the route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "obtenerUbicacionesBap", RequestFormat = WebMessageFormat.Json,
             BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream obtenerUbicacionesBap();

        /// <summary>
        /// The Bare style allows only one body parameter per operation, so adding a second
        /// parameter here would require switching to Wrapped or moving values into the UriTemplate.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "obtenerUbicacionBapCodigo", RequestFormat = WebMessageFormat.Json,
             BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream obtenerUbicacionBapCodigo(ModeloGeneral obj);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "lecturaUbicacionUnificacion", RequestFormat = WebMessageFormat.Json,
             BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream lecturaUbicacionUnificacion(ModeloGeneral obj);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "lecturaArticuloUnificacion", RequestFormat = WebMessageFormat.Json,
             BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream lecturaArticuloUnificacion(ModeloGeneral obj);

        //Metodo de uniificacion de ubicaciones
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "guardarUnificacionDirecto", RequestFormat = WebMessageFormat.Json,
             BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream guardarUnificacionDirecto(UnificacionUbicacionesDetalle lista);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "lecturaArticuloEntradaBap", RequestFormat = WebMessageFormat.Json,
             BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream lecturaArticuloEntradaBap(ModeloGeneral obj);

        /// <summary>
        /// The body must be a JSON array of ModeloGeneral objects, since the parameter is a list
        /// rather than a single model.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "guardadoEntradaBap", RequestFormat = WebMessageFormat.Json,
             BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream guardadoEntradaBap(List<ModeloGeneral> obj);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SolicitudesExtraordinariasPendientes", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream SolicitudesExtraordinariasPendientes(ModeloGeneral obj);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "LiberarSolicitudesExtraordinarias", RequestFormat = WebMessageFormat.Json,
           BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream LiberarSolicitudesExtraordinarias(ModeloGeneral obj);

        /// <summary>
        /// Takes a single ExtraordinariasPendientesDetalle, while GuardarSalidasBap expects an
        /// array of the same type, so clients must shape the two bodies differently.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "GuardadoSolicitudesExtraordinarias", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream GuardadoSolicitudesExtraordinarias(ExtraordinariasPendientesDetalle lista);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "obtenerBodegas", RequestFormat = WebMessageFormat.Json,
             BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream obtenerBodegas();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "CargarInformacionSalidasBap", RequestFormat = WebMessageFormat.Json,
         BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream CargarInformacionSalidasBap(ModeloGeneral obj);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ReservarInformacionSalidasBap", RequestFormat = WebMessageFormat.Json,
         BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream ReservarInformacionSalidasBap(ModeloGeneral obj);

        /// <summary>
        /// Each element of the posted JSON array becomes one ExtraordinariasPendientesDetalle, and
        /// an empty array binds to an empty list.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "GuardarSalidasBap", RequestFormat = WebMessageFormat.Json,
         BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream GuardarSalidasBap(List<ExtraordinariasPendientesDetalle> lista);
    }

    // Utilice un contrato de datos, como se ilustra en el ejemplo siguiente, para agregar tipos compuestos a las operaciones de servicio.
    // Puede agregar archivos XSD al proyecto. Después de compilar el proyecto, puede usar directamente los tipos de datos definidos aquí, con el espacio de nombres "Wcf_PelsaTixMovilApi.ContractType".
    [DataContract]
    public class CompositeType
    {
        /// <summary>
        /// The initializer runs only when the object is created with new, because the data contract
        /// serializer builds instances without running constructors or initializers, so a request
        /// that omits BoolValue leaves it false, not true.
        /// </summary>
        bool boolValue = true;
        /// <summary>
        /// By the same rule, an omitted StringValue arrives as null rather than "Hello ".
        /// </summary>
        string stringValue = "Hello ";

        /// <summary>
        /// The private fields carry no DataMember, so the names on the wire are the property names
        /// BoolValue and StringValue.
        /// </summary>
        [DataMember]
        public bool BoolValue
        {
            get { return boolValue; }
            set { boolValue = value; }
        }

        [DataMember]
        public string StringValue
        {
            get { return stringValue; }
            set { stringValue = value; }
        }

      

    }
}
