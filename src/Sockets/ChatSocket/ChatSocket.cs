/*
 * A SignalR hub that relays a lobby chat message and records the sender's visit. Every other
 * connection gets the text labelled "User", and the sender gets the same text labelled "You". The
 * user id is then read from the connection's claims and logged as a chat visit.
 */
using HollywoodQuizServer.Extensions;
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading.Tasks;

namespace HollywoodQuizServer.Sockets.ChatSocket
{
    public class ChatSocket : Hub
    {
        private VisitorRecordService _visitorRecord;

        public ChatSocket(VisitorRecordService visitorRecord) => _visitorRecord = visitorRecord;

        public async Task SendMessageToLobby(string message)
        {
            // Each send takes its own DateTime.Now.Ticks, in local time, so the two copies can
            // carry slightly different timestamps.
            await Clients.Others.SendAsync("ReceiveMessageToLobby", new Message { Body = message, ConnectionId = Context.ConnectionId, Name = "User", Time = DateTime.Now.Ticks });
            await Clients.Caller.SendAsync("ReceiveMessageToLobby", new Message { Body = message, ConnectionId = Context.ConnectionId, Name = "You", Time = DateTime.Now.Ticks });
            var userId = Context.User.GetUserId();
            // The record is added only after both sends finish, so if a send throws, the visit is
            // not logged.
            _visitorRecord.AddRecord(userId, VisitorLocation.VisitorChat);
        }
    }

    public class Message
    {
        public string Body { get; set; }
        public string ConnectionId { get; set; }
        public string Name { get; set; }
        public long Time { get; internal set; }
    }
}
