/*
 * Wraps each message from AQ8 in an EventArgs subclass so it can be raised as a standard .NET
 * event. Most classes carry one payload type from the message and line-item classes. Every list
 * property starts empty, so a handler can enumerate it without a null check. ProjectEventArgs and
 * UnlinkProjectEventArgs carry no data; raising the event is the whole message.
 */
using System;
using System.Collections.Generic;

namespace Shared.Cad
{
    // What AQ8 sends the plug-in, one class per event.

    public class AddDrawingEventArgs : EventArgs
    {
        public AddDrawingRequest Message { get; set; }
        /// <summary>
        /// AddDrawingRequest does not derive from IPCRequestBase, so the request id that pairs the
        /// reply with this request travels here beside the message.
        /// </summary>
        public Guid IPCGuid { get; set; }
    }

    public class OpenDrawingEventArgs : EventArgs
    {
        public OpenDrawingRequest Request { get; set; }
    }

    public class ActivateDrawingEventArgs : EventArgs
    {
        public ActivateDrawingRequest Request { get; set; }
    }

    public class SetDrawingDetailsEventArgs : EventArgs
    {
        public List<DrawingDetails> DrawingDetails { get; set; } = new List<DrawingDetails>();
        public bool SetCurrentDrawingDetails { get; set; }
    }

    public class RequestDrawingDetailsEventArgs : EventArgs
    {
        public Guid ProjectId { get; set; }
        public bool GetCurrentDrawingDetails { get; set; }
    }

    public class ProjectsEventArgs : EventArgs
    {
        public bool Succeded { get; set; }
        /// <summary>
        /// Empty unless filled, including when Succeded is false.
        /// </summary>
        public List<Guid> ProjectIds { get; set; } = new List<Guid>();
    }

    public class ProjectEventArgs : EventArgs
    {
    }

    public class UnlinkProjectEventArgs : EventArgs
    {
    }

    public class LinkProjectEventArgs : EventArgs
    {
        public Guid ProjectId { get; set; }
        public List<LineItemDetails> LineItemDetails { get; set; } = new List<LineItemDetails>();
    }

    public class ZoomToSelectedItemsEventArgs : EventArgs
    {
        public ZoomToSelectedItemsRequest Request { get; set; }
    }

    public class ZoomToScheduleEventArgs : EventArgs
    {
        public Guid ProjectId { get; set; }
    }

    public class LinkCloudMediaEventArgs : EventArgs
    {
        public AttachDrawingRequest Request { get; set; }
    }

    public class ProjectNameEventArgs : EventArgs
    {
        public ProjectNameRequest Request { get; set; }
        /// <summary>
        /// Carries both the request and the resolved name, so a handler has the request's IPCGuid
        /// next to the answer.
        /// </summary>
        public ProjectNameInfo ProjectInfo { get; set; }
    }

    public class DrawScheduleEventArgs : EventArgs
    {
        public UtilityScheduleRequestData ScheduleData { get; set; }
    }

    public class Get3dReplyEventArgs : EventArgs
    {
        public Get3dReply Reply { get; set; }
    }

    public class AQDSessionInfoEventArgs : EventArgs
    {
        public AQDSessionInfo SessionInfo { get; set; }
    }

    public class GetFullLineItemDetailsEventArgs : EventArgs
    {
        public List<LineItemFullDetails> Items { get; set; } = new List<LineItemFullDetails>();
    }

    public class GetLineItemsForLinkEventArgs : EventArgs
    {
        public List<AddDrawingRequest> Items { get; set; } = new List<AddDrawingRequest>();
    }
}
