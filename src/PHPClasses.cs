/*
 * Builds fixed data collections, each filling itself in its parameterless constructor, grouped
 * under regions named after windows: streaming platforms with an id, display name and host, four
 * clip entries, five recording tasks, and two combo box labels. Every instantiation creates new
 * items, so separate instances never share entries.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VODRecorder2.Models;
using Newtonsoft.Json;

namespace VODRecorder2
{
    #region TaskSettingWindow.xaml
    public class PlatformData
    {
        public string PlatformName { get; set; }
        public int Id { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// Returning the name makes controls that render items through ToString show the platform
        /// name.
        /// </summary>
        public override string ToString()
        {
            return PlatformName;
        }
    }

    /// <summary>
    /// List position does not match Id: the first ten entries have Ids 1 to 10, but zero-based
    /// index 11 holds Id 15, and Id 57 is added before Id 29, so look platforms up by Id or Host
    /// rather than by index.
    /// </summary>
    public class PlatformList : List<PlatformData>
    {
        public PlatformList()
        {
            Add(new PlatformData() { Id = 1, PlatformName = "虎牙", Host = "huya.com" });
            Add(new PlatformData() { Id = 2, PlatformName = "斗鱼", Host = "douyu.com" });
            Add(new PlatformData() { Id = 3, PlatformName = "战旗", Host = "zhanqi.tv" });
            Add(new PlatformData() { Id = 4, PlatformName = "龙珠", Host = "longzhu.com" });
            Add(new PlatformData() { Id = 5, PlatformName = "火猫", Host = "huomao.com" });
            Add(new PlatformData() { Id = 6, PlatformName = "熊猫", Host = "panda.tv" });
            Add(new PlatformData() { Id = 7, PlatformName = "全民", Host = "quanmin.tv" });
            Add(new PlatformData() { Id = 8, PlatformName = "触手", Host = "chushou.tv" });
            Add(new PlatformData() { Id = 9, PlatformName = "企鹅电竞", Host = "egame.qq.com" });
            Add(new PlatformData() { Id = 10, PlatformName = "章鱼", Host = "zhangyu.tv" });
            Add(new PlatformData() { Id = 14, PlatformName = "陌陌", Host = "immomo.com" });

            Add(new PlatformData() { Id = 15, PlatformName = "bilibili", Host = "live.bilibili.com" });

            Add(new PlatformData() { Id = 20, PlatformName = "花椒", Host = "huajiao.com" });
            Add(new PlatformData() { Id = 21, PlatformName = "映客", Host = "inke.cn" });
            Add(new PlatformData() { Id = 57, PlatformName = "YY直播", Host = "yy.com" });
            Add(new PlatformData() { Id = 29, PlatformName = "一直播", Host = "yizhibo.com" });
        }
    }
    #endregion

    #region ClipListWindow.xaml
    /// <summary>
    /// Each of the four clips starts with ReviewStatus.NotPass and a distinct Id from 1 to 4.
    /// </summary>
    public class ClipVideoList : List<ClipVideo>
    {
        public ClipVideoList()
        {
            Add(new ClipVideo() { Id = 1, Anchor = "哈哈哈", Status = ReviewStatus.NotPass });
            Add(new ClipVideo() { Id = 2, Anchor = "哈哈哈", Status = ReviewStatus.NotPass });
            Add(new ClipVideo() { Id = 3, Anchor = "哈哈哈", Status = ReviewStatus.NotPass });
            Add(new ClipVideo() { Id = 4, Anchor = "哈哈哈", Status = ReviewStatus.NotPass });

        }

    }
    #endregion

    #region MainWindow_cs
    /// <summary>
    /// As an ObservableCollection, this raises change notifications on Add and Remove, so bound
    /// views refresh. Each of the five tasks is built from the same URL string.
    /// </summary>
    public class TaskList : ObservableCollection<RecordingTask>
    {
        public TaskList()
        {
            Add(new RecordingTask("http://"));
            Add(new RecordingTask("http://"));
            Add(new RecordingTask("http://"));
            Add(new RecordingTask("http://"));
            Add(new RecordingTask("http://"));
        }
    }
    #endregion


    #region UploadManagerWindow.xaml
    /// <summary>
    /// Items appear in the order added, so index 0 is the first label.
    /// </summary>
    public class UploadManagerComboxData : List<string>
    {
        public UploadManagerComboxData()
        {
            Add("本地剪辑片段");
            Add("已上传剪辑片段");
        }
    }

  

    #endregion
}
