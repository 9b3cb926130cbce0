// Stand-in for Azure.ResourceManager.ContainerInstance / .Network (not served): the HTTP-free responses and
// completed operations that the in-memory container groups and networks answer with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Core;
using Azure.ResourceManager;

namespace Azure.ResourceManager.ContainerInstance
{
    internal sealed class StandInResponse : Response
    {
        private readonly int status;

        public StandInResponse(int status)
        {
            this.status = status;
        }

        public override int Status => this.status;

        public override string ReasonPhrase => this.status switch
        {
            200 => "OK",
            201 => "Created",
            204 => "No Content",
            _ => string.Empty,
        };

        public override Stream ContentStream { get; set; }

        public override string ClientRequestId { get; set; } = Guid.NewGuid().ToString();

        public override void Dispose()
        {
        }

        protected override bool ContainsHeader(string name) => false;

        protected override IEnumerable<HttpHeader> EnumerateHeaders() => Array.Empty<HttpHeader>();

        protected override bool TryGetHeader(string name, out string value)
        {
            value = null;
            return false;
        }

        protected override bool TryGetHeaderValues(string name, out IEnumerable<string> values)
        {
            values = null;
            return false;
        }

        public static Response<T> FromValue<T>(T value, int status = 200) => Response.FromValue(value, new StandInResponse(status));

        public static RequestFailedException NotFound(string what) =>
            new RequestFailedException(404, $"The resource '{what}' was not found.", "ResourceNotFound", null);
    }

    /// <summary>
    /// An operation that has already completed: the in-memory service finishes every change at once.
    /// </summary>
    internal sealed class CompletedOperation : ArmOperation
    {
        private readonly Response response;

        public CompletedOperation(Response response)
        {
            this.response = response;
        }

        public override string Id => this.response.ClientRequestId;

        public override bool HasCompleted => true;

        public override Response GetRawResponse() => this.response;

        public override Response UpdateStatus(CancellationToken cancellationToken = default) => this.response;

        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new ValueTask<Response>(this.response);
    }

    /// <inheritdoc cref="CompletedOperation"/>
    internal sealed class CompletedOperation<T> : ArmOperation<T>
    {
        private readonly Response<T> response;

        public CompletedOperation(Response<T> response)
        {
            this.response = response;
        }

        public override string Id => this.response.GetRawResponse().ClientRequestId;

        public override T Value => this.response.Value;

        public override bool HasValue => true;

        public override bool HasCompleted => true;

        public override Response GetRawResponse() => this.response.GetRawResponse();

        public override Response UpdateStatus(CancellationToken cancellationToken = default) => this.GetRawResponse();

        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new ValueTask<Response>(this.GetRawResponse());
    }
}
