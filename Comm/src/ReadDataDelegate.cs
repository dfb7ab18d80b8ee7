using System.Collections.Generic;

namespace Comm
{
    /// <summary>
    /// 自动接收到数据
    /// </summary>
    public delegate void ReadDataDelegate(List<BaseData> datas);
}
