using System;

namespace Belvetra.FutonWriter.ReactiveHatenaApi
{
    /// <summary>
    /// A blog entry or a draft as the diary answers it. DateId holds '/' for a blog entry
    /// (yyyyMMdd/id) and none for a draft.
    /// </summary>
    public class DiaryEntry
    {
        public string DateId { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string HatenaSyntax { get; set; }
        public DateTime Edited { get; set; }
        public string BlogPageUri { get; set; }
        public string BlogTitle { get; set; }
    }
}
