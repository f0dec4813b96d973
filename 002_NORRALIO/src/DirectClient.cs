/*
 * Declares the contracts a direct client relies on: an operation kind, a cancellable disposable
 * request sender, a refresh-token store, and a receipt log keyed by folder, name and hash.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

enum DirectOperation { Password, Refresh, Logout, Read, Report, AuthHealth }
interface IDirectHttp : IDisposable { Task<DirectReply> Send(DirectRequest request,CancellationToken cancellation); }
interface IRefreshStore { string Load(); void Save(string token); void Clear(); }
interface IGenerationReceipts { GenerationReceipt Find(string folder,string name,string hash); void Record(string folder,string name,string hash,string state); }
