using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using ServiceController = System.ServiceProcess.ServiceController;
using ServiceStartMode = System.ServiceProcess.ServiceStartMode;

internal sealed record AgentConfiguration(string Endpoint, string CertificateSha256, string Token, string RustDeskId);
