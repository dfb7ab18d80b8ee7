using System;
using System.ComponentModel;

namespace DALTANO.Bean;

/// <summary>
/// 数据项
/// </summary>
public class BMSDataItem : ICloneable, INotifyPropertyChanged
{
    /// <summary>
    /// 索引
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Bms中index
    /// </summary>
    public int Sort { get; set; }

    public string Dw { get; set; }

    /// <summary>
    ///数据key
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// 中文描述
    /// </summary>
    public string KeyCh { get; set; }

    /// <summary>
    /// 英文描述
    /// </summary>
    public string KeyEn { get; set; }

    /// <summary>
    /// 英文描述的tooltip
    /// </summary>
    public string KeyEnTooltip { get; set; }

    /// <summary>
    /// 值
    /// </summary>
    public double Value { get;  set; }

    /// <summary>
    /// 值2
    /// </summary>
    public double? Value2 { get;  set; }

    /// <summary>
    /// 分组
    /// </summary>
    public string Group { get; set; }

    /// <summary>
    /// 是否只读
    /// </summary>
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// 是否可展示，可导出
    /// </summary>
    public bool AllowShow { get; set; }

    /// <summary>
    /// 是否可写
    /// </summary>
    public bool CanWrite { get; set; }

    /// <summary>
    /// 地址
    /// </summary>
    public int Addr { get; set; }

    /// <summary>
    /// 偏移
    /// </summary>
    public int AddrOffset { get; set; }

    public bool? IsEquals { get; set; }

    /// <summary>
    /// PropertyChanged.Fody calls these after Value or Value2 changes: IsEquals is null while
    /// Value2 is null, else whether the two are equal.
    /// </summary>
    private void OnValueChanged()
    {
        IsEquals = Value2 == null ? null : Value2 == Value;
    }

    private void OnValue2Changed()
    {
        OnValueChanged();
    }

    /// <summary>
    /// This is a shallow copy. The clone also copies the PropertyChanged delegate, so it shares the
    /// original's subscribers.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }

    /// <summary>
    /// No raising code is written here. Setters rely on PropertyChanged.Fody weaving to raise this
    /// event.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>
/// 电压采集校准项目
/// </summary>
public class CellCalibrate : INotifyPropertyChanged
{
    public int Index { get; set; }
    public int? ValueR { get; set; }
    public int? ValueWBaseVoltage { get; set; }
    public int? ValueW { get; set; }
    public int Addr { get;  set; }
    public int? Voltage { get; set; }
 
    /// <summary>
    /// Each call builds a new list of 30 entries with one-based Index and Addr starting at 200. For
    /// example, i = 0 gives Index 1 and Addr 200, and the last entry is Index 30, Addr 229. All
    /// readings stay null until filled.
    /// </summary>
    public static System.Collections.Generic.List<CellCalibrate> GetItems()
    {
        System.Collections.Generic.List<CellCalibrate>  items = new System.Collections.Generic.List<CellCalibrate>();
        for (int i = 0; i < 30; i++)
        {
           CellCalibrate c = new CellCalibrate() { 
                Index = i +1,
                Addr = 200 + i,
           };
            items.Add(c);
        }
        return items;
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
