/*
 * Defines the wire contract for the gRPC service "systemupdate.Updater", which has six unary
 * calls: Connect, GetSystemInfo, StartUpdate, CancelUpdate, GetStatus and GetFileNames. Static
 * marshallers turn each request and response message into bytes with ToByteArray and read them
 * back with the message's parser. Static Method descriptors join each call name to the service
 * name and to its pair of marshallers. UpdaterClient sends calls through its CallInvoker using
 * those descriptors, and the server side subclasses UpdaterBase and registers it through
 * BindService. Because both sides share the same static descriptors, the call names and the byte
 * format stay the same on both ends.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using grpc = global::Grpc.Core;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace MivaVio.SystemUpdate.Proto {

  #region Services
  /// <summary>Interface exported by the server.</summary>
  public static partial class Updater
  {
    /// <summary>
    /// Every Method descriptor below reads this name, and gRPC builds each call's path from it as
    /// "/systemupdate.Updater/&lt;Method&gt;". Changing it would stop this code from talking to any
    /// peer built against the old name.
    /// </summary>
    static readonly string __ServiceName = "systemupdate.Updater";

    /// <summary>
    /// Static readonly fields are initialized in the order they appear in the file, so these
    /// marshallers must stay above the Method fields that read them. If one were moved below, its
    /// Method descriptor would capture null. The serializer writes the message with ToByteArray,
    /// and the deserializer rebuilds it from the received bytes with
    /// ConnectRequest.Parser.ParseFrom.
    /// </summary>
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.ConnectRequest> __Marshaller_systemupdate_ConnectRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.ConnectRequest.Parser.ParseFrom);
    /// <summary>
    /// Reads and writes the reply to Connect. A client and a server only agree on the bytes if both
    /// use the same message definition.
    /// </summary>
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.ConnectResponse> __Marshaller_systemupdate_ConnectResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.ConnectResponse.Parser.ParseFrom);
    /// <summary>
    /// These two marshallers carry the GetSystemInfo request and reply. They use the same
    /// ToByteArray and ParseFrom pairing as the Connect marshallers.
    /// </summary>
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest> __Marshaller_systemupdate_GetSystemInfoRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse> __Marshaller_systemupdate_GetSystemInfoResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse.Parser.ParseFrom);
    /// <summary>
    /// These two marshallers carry the StartUpdate request and reply.
    /// </summary>
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.StartUpdateRequest> __Marshaller_systemupdate_StartUpdateRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.StartUpdateRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.StartUpdateResponse> __Marshaller_systemupdate_StartUpdateResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.StartUpdateResponse.Parser.ParseFrom);
    /// <summary>
    /// These two marshallers carry the CancelUpdate request and reply.
    /// </summary>
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest> __Marshaller_systemupdate_CancelUpdateRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse> __Marshaller_systemupdate_CancelUpdateResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse.Parser.ParseFrom);
    /// <summary>
    /// The message types are named StatusRequest and StatusResponse, but the call that uses them is
    /// named "GetStatus" on the wire, as set in its Method descriptor below.
    /// </summary>
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.StatusRequest> __Marshaller_systemupdate_StatusRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.StatusRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.StatusResponse> __Marshaller_systemupdate_StatusResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.StatusResponse.Parser.ParseFrom);
    /// <summary>
    /// These two marshallers carry FileNamesRequest and FileNamesResponse, which are used by the
    /// "GetFileNames" call.
    /// </summary>
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.FileNamesRequest> __Marshaller_systemupdate_FileNamesRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.FileNamesRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::MivaVio.SystemUpdate.Proto.FileNamesResponse> __Marshaller_systemupdate_FileNamesResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::MivaVio.SystemUpdate.Proto.FileNamesResponse.Parser.ParseFrom);

    /// <summary>
    /// Unary means the client sends exactly one request message and gets back exactly one response
    /// or an error status. The string "Connect" is the method name on the wire. The client stub and
    /// BindService both use this one descriptor instance.
    /// </summary>
    static readonly grpc::Method<global::MivaVio.SystemUpdate.Proto.ConnectRequest, global::MivaVio.SystemUpdate.Proto.ConnectResponse> __Method_Connect = new grpc::Method<global::MivaVio.SystemUpdate.Proto.ConnectRequest, global::MivaVio.SystemUpdate.Proto.ConnectResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Connect",
        __Marshaller_systemupdate_ConnectRequest,
        __Marshaller_systemupdate_ConnectResponse);

    /// <summary>
    /// This descriptor is for the unary GetSystemInfo call and uses the two marshallers declared
    /// above for its message types.
    /// </summary>
    static readonly grpc::Method<global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest, global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse> __Method_GetSystemInfo = new grpc::Method<global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest, global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetSystemInfo",
        __Marshaller_systemupdate_GetSystemInfoRequest,
        __Marshaller_systemupdate_GetSystemInfoResponse);

    /// <summary>
    /// This descriptor is for the unary StartUpdate call. Its name string must match the server's
    /// registration, or the call fails with an unimplemented status.
    /// </summary>
    static readonly grpc::Method<global::MivaVio.SystemUpdate.Proto.StartUpdateRequest, global::MivaVio.SystemUpdate.Proto.StartUpdateResponse> __Method_StartUpdate = new grpc::Method<global::MivaVio.SystemUpdate.Proto.StartUpdateRequest, global::MivaVio.SystemUpdate.Proto.StartUpdateResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "StartUpdate",
        __Marshaller_systemupdate_StartUpdateRequest,
        __Marshaller_systemupdate_StartUpdateResponse);

    /// <summary>
    /// This descriptor is for the unary CancelUpdate call.
    /// </summary>
    static readonly grpc::Method<global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest, global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse> __Method_CancelUpdate = new grpc::Method<global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest, global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "CancelUpdate",
        __Marshaller_systemupdate_CancelUpdateRequest,
        __Marshaller_systemupdate_CancelUpdateResponse);

    /// <summary>
    /// The wire name is "GetStatus" while the message types are StatusRequest and StatusResponse.
    /// Only the string passed here decides the route.
    /// </summary>
    static readonly grpc::Method<global::MivaVio.SystemUpdate.Proto.StatusRequest, global::MivaVio.SystemUpdate.Proto.StatusResponse> __Method_GetStatus = new grpc::Method<global::MivaVio.SystemUpdate.Proto.StatusRequest, global::MivaVio.SystemUpdate.Proto.StatusResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetStatus",
        __Marshaller_systemupdate_StatusRequest,
        __Marshaller_systemupdate_StatusResponse);

    /// <summary>
    /// This descriptor is for the unary GetFileNames call, which exchanges FileNamesRequest and
    /// FileNamesResponse.
    /// </summary>
    static readonly grpc::Method<global::MivaVio.SystemUpdate.Proto.FileNamesRequest, global::MivaVio.SystemUpdate.Proto.FileNamesResponse> __Method_GetFileNames = new grpc::Method<global::MivaVio.SystemUpdate.Proto.FileNamesRequest, global::MivaVio.SystemUpdate.Proto.FileNamesResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetFileNames",
        __Marshaller_systemupdate_FileNamesRequest,
        __Marshaller_systemupdate_FileNamesResponse);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      // Picks the service by its position in the file descriptor, index 0, rather than by its
      // name. This only stays correct while Updater is the first service in that descriptor.
      get { return global::MivaVio.SystemUpdate.Proto.SystemupdateReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of Updater</summary>
    [grpc::BindServiceMethod(typeof(Updater), "BindService")]
    public abstract partial class UpdaterBase
    {
      /// <summary>
      /// Any handler that a subclass does not override fails the call with
      /// StatusCode.Unimplemented, so the client gets an RpcException instead of a reply.
      /// BindService still registers the method, so the route exists even when no logic is behind
      /// it.
      /// </summary>
      public virtual global::System.Threading.Tasks.Task<global::MivaVio.SystemUpdate.Proto.ConnectResponse> Connect(global::MivaVio.SystemUpdate.Proto.ConnectRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// This handler has the same default as Connect. Override it to answer GetSystemInfo,
      /// otherwise callers receive Unimplemented.
      /// </summary>
      public virtual global::System.Threading.Tasks.Task<global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse> GetSystemInfo(global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Override this to handle StartUpdate. The ServerCallContext gives access to the deadline,
      /// the cancellation token and the request headers of the call.
      /// </summary>
      public virtual global::System.Threading.Tasks.Task<global::MivaVio.SystemUpdate.Proto.StartUpdateResponse> StartUpdate(global::MivaVio.SystemUpdate.Proto.StartUpdateRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Override this to handle CancelUpdate. Until then the call fails with Unimplemented.
      /// </summary>
      public virtual global::System.Threading.Tasks.Task<global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse> CancelUpdate(global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Override this to serve GetStatus. The returned Task completes the call when it finishes,
      /// and a faulted Task turns into an error status for the client.
      /// </summary>
      public virtual global::System.Threading.Tasks.Task<global::MivaVio.SystemUpdate.Proto.StatusResponse> GetStatus(global::MivaVio.SystemUpdate.Proto.StatusRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      /// <summary>
      /// Override this to serve GetFileNames. Until then the call fails with Unimplemented.
      /// </summary>
      public virtual global::System.Threading.Tasks.Task<global::MivaVio.SystemUpdate.Proto.FileNamesResponse> GetFileNames(global::MivaVio.SystemUpdate.Proto.FileNamesRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }
    }

    /// <summary>Client for Updater</summary>
    public partial class UpdaterClient : grpc::ClientBase<UpdaterClient>
    {
      /// <summary>Creates a new client for Updater</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public UpdaterClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for Updater that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public UpdaterClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected UpdaterClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected UpdaterClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      /// <summary>
      /// Packs the optional headers, deadline and cancellation token into a CallOptions value and
      /// passes it to the overload below. A null deadline means the call has no time limit, and the
      /// default token never cancels.
      /// </summary>
      public virtual global::MivaVio.SystemUpdate.Proto.ConnectResponse Connect(global::MivaVio.SystemUpdate.Proto.ConnectRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return Connect(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::MivaVio.SystemUpdate.Proto.ConnectResponse Connect(global::MivaVio.SystemUpdate.Proto.ConnectRequest request, grpc::CallOptions options)
      {
        // Blocks the calling thread until the reply arrives or the call fails. A failed call
        // surfaces as an RpcException. The null argument passes no host override, so the channel's
        // own target is used.
        return CallInvoker.BlockingUnaryCall(__Method_Connect, null, options, request);
      }
      /// <summary>
      /// This is the non-blocking form of Connect. It builds CallOptions from the loose arguments
      /// in the same way as the blocking overload.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.ConnectResponse> ConnectAsync(global::MivaVio.SystemUpdate.Proto.ConnectRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ConnectAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.ConnectResponse> ConnectAsync(global::MivaVio.SystemUpdate.Proto.ConnectRequest request, grpc::CallOptions options)
      {
        // Returns at once. The AsyncUnaryCall can be awaited for the response, and it also exposes
        // the response headers and the final status, and can be disposed to cancel the call.
        return CallInvoker.AsyncUnaryCall(__Method_Connect, null, options, request);
      }
      /// <summary>
      /// This is the blocking GetSystemInfo call with loose options. It forwards to the CallOptions
      /// overload below.
      /// </summary>
      public virtual global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse GetSystemInfo(global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetSystemInfo(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse GetSystemInfo(global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest request, grpc::CallOptions options)
      {
        // Blocks the calling thread until GetSystemInfo returns, using the shared descriptor
        // __Method_GetSystemInfo.
        return CallInvoker.BlockingUnaryCall(__Method_GetSystemInfo, null, options, request);
      }
      /// <summary>
      /// This is the async GetSystemInfo call with loose options, converted into a CallOptions
      /// value.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse> GetSystemInfoAsync(global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetSystemInfoAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse> GetSystemInfoAsync(global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest request, grpc::CallOptions options)
      {
        // Starts GetSystemInfo without blocking and returns the pending call.
        return CallInvoker.AsyncUnaryCall(__Method_GetSystemInfo, null, options, request);
      }
      /// <summary>
      /// This is the blocking StartUpdate call. The headers, deadline and token become a
      /// CallOptions value.
      /// </summary>
      public virtual global::MivaVio.SystemUpdate.Proto.StartUpdateResponse StartUpdate(global::MivaVio.SystemUpdate.Proto.StartUpdateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return StartUpdate(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::MivaVio.SystemUpdate.Proto.StartUpdateResponse StartUpdate(global::MivaVio.SystemUpdate.Proto.StartUpdateRequest request, grpc::CallOptions options)
      {
        // Blocks until the server's StartUpdate handler replies or the call fails with an
        // RpcException.
        return CallInvoker.BlockingUnaryCall(__Method_StartUpdate, null, options, request);
      }
      /// <summary>
      /// This is the async StartUpdate call with loose options.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.StartUpdateResponse> StartUpdateAsync(global::MivaVio.SystemUpdate.Proto.StartUpdateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return StartUpdateAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.StartUpdateResponse> StartUpdateAsync(global::MivaVio.SystemUpdate.Proto.StartUpdateRequest request, grpc::CallOptions options)
      {
        // Starts StartUpdate without blocking. Awaiting the result gives a StartUpdateResponse, or
        // throws an RpcException if the call fails.
        return CallInvoker.AsyncUnaryCall(__Method_StartUpdate, null, options, request);
      }
      /// <summary>
      /// This is the blocking CancelUpdate call with loose options.
      /// </summary>
      public virtual global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse CancelUpdate(global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return CancelUpdate(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse CancelUpdate(global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest request, grpc::CallOptions options)
      {
        // Blocks the calling thread for the CancelUpdate reply.
        return CallInvoker.BlockingUnaryCall(__Method_CancelUpdate, null, options, request);
      }
      /// <summary>
      /// This is the async CancelUpdate call with loose options.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse> CancelUpdateAsync(global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return CancelUpdateAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse> CancelUpdateAsync(global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest request, grpc::CallOptions options)
      {
        // Starts CancelUpdate without blocking and returns the pending call.
        return CallInvoker.AsyncUnaryCall(__Method_CancelUpdate, null, options, request);
      }
      /// <summary>
      /// This is the blocking GetStatus call. It sends a StatusRequest under the wire name
      /// "GetStatus".
      /// </summary>
      public virtual global::MivaVio.SystemUpdate.Proto.StatusResponse GetStatus(global::MivaVio.SystemUpdate.Proto.StatusRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetStatus(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::MivaVio.SystemUpdate.Proto.StatusResponse GetStatus(global::MivaVio.SystemUpdate.Proto.StatusRequest request, grpc::CallOptions options)
      {
        // Blocks until the StatusResponse arrives.
        return CallInvoker.BlockingUnaryCall(__Method_GetStatus, null, options, request);
      }
      /// <summary>
      /// This is the async GetStatus call with loose options.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.StatusResponse> GetStatusAsync(global::MivaVio.SystemUpdate.Proto.StatusRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetStatusAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.StatusResponse> GetStatusAsync(global::MivaVio.SystemUpdate.Proto.StatusRequest request, grpc::CallOptions options)
      {
        // Starts GetStatus without blocking and returns the pending call.
        return CallInvoker.AsyncUnaryCall(__Method_GetStatus, null, options, request);
      }
      /// <summary>
      /// This is the blocking GetFileNames call with loose options.
      /// </summary>
      public virtual global::MivaVio.SystemUpdate.Proto.FileNamesResponse GetFileNames(global::MivaVio.SystemUpdate.Proto.FileNamesRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetFileNames(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::MivaVio.SystemUpdate.Proto.FileNamesResponse GetFileNames(global::MivaVio.SystemUpdate.Proto.FileNamesRequest request, grpc::CallOptions options)
      {
        // Blocks until the FileNamesResponse arrives or the call fails.
        return CallInvoker.BlockingUnaryCall(__Method_GetFileNames, null, options, request);
      }
      /// <summary>
      /// This is the async GetFileNames call with loose options.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.FileNamesResponse> GetFileNamesAsync(global::MivaVio.SystemUpdate.Proto.FileNamesRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetFileNamesAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual grpc::AsyncUnaryCall<global::MivaVio.SystemUpdate.Proto.FileNamesResponse> GetFileNamesAsync(global::MivaVio.SystemUpdate.Proto.FileNamesRequest request, grpc::CallOptions options)
      {
        // Starts GetFileNames without blocking and returns the pending call.
        return CallInvoker.AsyncUnaryCall(__Method_GetFileNames, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      protected override Updater.UpdaterClient NewInstance(ClientBaseConfiguration configuration)
      {
        // ClientBase calls this when it needs a copy of the client with a changed configuration.
        // It goes through the protected configuration constructor so that the copy is still an
        // UpdaterClient.
        return new UpdaterClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static grpc::ServerServiceDefinition BindService(UpdaterBase serviceImpl)
    {
      // Registers all six calls, each under its shared descriptor, with the matching virtual
      // handler on serviceImpl. Every handler here is virtual, so an unchanged UpdaterBase
      // subclass still gets all six routes, each answering with Unimplemented. The built
      // definition is what gets added to a gRPC server.
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_Connect, serviceImpl.Connect)
          .AddMethod(__Method_GetSystemInfo, serviceImpl.GetSystemInfo)
          .AddMethod(__Method_StartUpdate, serviceImpl.StartUpdate)
          .AddMethod(__Method_CancelUpdate, serviceImpl.CancelUpdate)
          .AddMethod(__Method_GetStatus, serviceImpl.GetStatus)
          .AddMethod(__Method_GetFileNames, serviceImpl.GetFileNames).Build();
    }

    /// <summary>Register service method with a service binder with or without implementation. Useful when customizing the service binding logic.
    /// Note: this method is part of an experimental API that can change or be removed without any prior notice.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static void BindService(grpc::ServiceBinderBase serviceBinder, UpdaterBase serviceImpl)
    {
      // When serviceImpl is null, each method is added with a null handler, so the binder learns
      // the descriptors and their marshallers without any implementation behind them. Otherwise
      // each handler is wrapped in a UnaryServerMethod delegate.
      serviceBinder.AddMethod(__Method_Connect, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::MivaVio.SystemUpdate.Proto.ConnectRequest, global::MivaVio.SystemUpdate.Proto.ConnectResponse>(serviceImpl.Connect));
      serviceBinder.AddMethod(__Method_GetSystemInfo, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::MivaVio.SystemUpdate.Proto.GetSystemInfoRequest, global::MivaVio.SystemUpdate.Proto.GetSystemInfoResponse>(serviceImpl.GetSystemInfo));
      serviceBinder.AddMethod(__Method_StartUpdate, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::MivaVio.SystemUpdate.Proto.StartUpdateRequest, global::MivaVio.SystemUpdate.Proto.StartUpdateResponse>(serviceImpl.StartUpdate));
      serviceBinder.AddMethod(__Method_CancelUpdate, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::MivaVio.SystemUpdate.Proto.CancelUpdateRequest, global::MivaVio.SystemUpdate.Proto.CancelUpdateResponse>(serviceImpl.CancelUpdate));
      serviceBinder.AddMethod(__Method_GetStatus, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::MivaVio.SystemUpdate.Proto.StatusRequest, global::MivaVio.SystemUpdate.Proto.StatusResponse>(serviceImpl.GetStatus));
      // The order of these AddMethod calls matches the order in the builder overload above. Both
      // overloads must list the same six descriptors, or one way of binding would expose fewer
      // calls than the other.
      serviceBinder.AddMethod(__Method_GetFileNames, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::MivaVio.SystemUpdate.Proto.FileNamesRequest, global::MivaVio.SystemUpdate.Proto.FileNamesResponse>(serviceImpl.GetFileNames));
    }

  }
  #endregion

}

#endregion Designer generated code
