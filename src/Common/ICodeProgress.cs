/*
 * Receives input and output sizes while data is encoded or decoded.
 */
using System;

namespace calrivio.Common
{
    /// <summary>
    /// 编解码进度回调
    /// </summary>
    public interface ICodeProgress
    {
        void SetProgress(Int64 inSize, Int64 outSize);
    }
}
