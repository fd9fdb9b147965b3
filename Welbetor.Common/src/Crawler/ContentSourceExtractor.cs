/*
 * Plain value holders for extracted links: media assets carry a fallback type and an error flag,
 * page links an external flag and a link status.
 */
using System;
using Welbetor.Models;

namespace Welbetor.Crawler
{
    public struct ExtractedMediaAsset
    {
        public Uri Uri { get; set; }
        public string Href { get; set; }
        public ResourceType FallbackType { get; set; }
        public bool IsError { get; set; }
    }

    public struct ExtractedPageLink
    {
        public Uri Uri { get; set; }
        public string Href { get; set; }
        public bool IsExternal { get; set; }
        public ExtractedLinkStatus Status { get; set; }
    }
}
