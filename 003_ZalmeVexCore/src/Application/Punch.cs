/*
 * Bundles a clock-in flag and a work shift into an immutable record that compares by value.
 */
using System.Buffers;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Application;

/// <summary>
/// LeftOpen is optional and stays null unless a caller passes a second shift.
/// </summary>
public sealed record Punch(bool ClockedIn, WorkShift Shift, WorkShift? LeftOpen = null);
