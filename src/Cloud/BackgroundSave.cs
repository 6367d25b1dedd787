/*
 * Holds the record of one background save, with its request, optional upload details, state string
 * and receipt, and turns that state into display text through UiText.
 */
using System;

namespace Misavex.Cloud
{
    sealed class BackgroundUpload
    {
        public string path;
        public string title;
        public string notes;
        public string link_kind;
        public string link_id;
        public string purpose;
        public bool separate;
    }

    sealed class BackgroundSave
    {
        /// <summary>
        /// Each instance gets a fresh GUID string as its id when it is constructed.
        /// </summary>
        public string id = Guid.NewGuid().ToString();
        public string title;
        public string state = "queued";
        public string error;
        public PendingSave request;
        public BackgroundUpload upload;
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public string[] keys = new string[0];
        public SaveResult receipt;

        /// <summary>
        /// True for every state except "done", so failed, paused, conflict and unknown saves still
        /// count as unfinished.
        /// </summary>
        public bool Unfinished { get { return state != "done"; } }
        public string StateText
        {
            get
            {
                if (state == "queued") return UiText.T("等待保存");
                if (state == "running") return UiText.T("正在保存");
                if (state == "upload") return UiText.T("正在上传");
                if (state == "conflict") return UiText.T("版本冲突");
                if (state == "unknown") return UiText.T("待核对结果");
                if (state == "paused") return UiText.T("已暂停");
                // Any other state, including "done" or an unrecognised value, falls through to
                // this last text.
                return UiText.T("保存失败");
            }
        }
    }
}
