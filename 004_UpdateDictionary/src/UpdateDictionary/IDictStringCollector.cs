/*
 * Declares the kinds of translation and comment, and the single-method interface that receives
 * each collected entry.
 */
using System;

namespace Melviren.UpdateDictionary
{
    public enum TranslationType
    {
        Normal,
        Unfinished,
        Obsolete
    }
    public enum CommentType
    {
        Generated,
        FromCode,
        Manual,
        NotSpecified
    }

    public interface IDictStringCollector
    {
        void Add(Entry entry);
    }
}
