/*
 * Shape of requests that carry a product id, a customer number and proof bytes.
 */
using System;

namespace Garrodex.Commerce.Licensing
{
    public interface IRequestWithProof
    {
        Guid ProductId { get; }
        string CustomerNo { get; }
        byte[] Proof { get; }
    }
}
