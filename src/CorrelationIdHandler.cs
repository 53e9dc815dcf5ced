/*
 * Declares an obsolete-marked delegating handler that forwards requests unchanged.
 */
using System;
using System.Net.Http;

namespace Jalnovik.Extensions.Http;

[Obsolete("Untest code")]
public class CorrelationIdHandler : DelegatingHandler
{
}
