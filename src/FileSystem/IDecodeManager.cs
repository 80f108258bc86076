using System;
using calrivio.Common;

namespace calrivio.FileSystem
{
    interface IDecodeManager
    {
    }

    /// <summary>
    /// 解码完成的文件数据 (主线程 HandleFinished 时调用)
    /// </summary>
    interface IMicroClientSink
    {
        void OnGetFileData(string name, byte[] data, UInt32 userdata_1, UInt32 userdata_2);
    }

    /// <summary>
    /// 整个文件; bDecode 时按 'H' 头解密解压, bSave 时原样存到数据目录
    /// </summary>
    struct DECODE_REQ
    {
        public string name;
        public IMicroClientSink sink;
        public byte[] pContent;
        public UInt32 userdata_1;
        public UInt32 userdata_2;
        public bool bSave;
        public bool bDecode;
    }

    /// <summary>
    /// 一个块: 按 flag 用 seek 作密钥解密, 再解压到 fLen 字节
    /// </summary>
    struct DECOMPRESS_REQ
    {
        public IAsyncStreamSink sink;
        public byte[] pContent;
        public UInt32 fLen;
        public UInt32 seek;
        public UInt32 flag;
        public Int32 userdata;
    }
}
