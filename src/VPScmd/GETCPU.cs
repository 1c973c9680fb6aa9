namespace VPScmd
{
    using Microsoft.Samples.HyperV.Common;
    using System;
    using System.Collections.Generic;
    using System.Management;
    using System.Collections;

    /// <summary>
    /// Prints per-port traffic for Hyper-V virtual switch ports, sorted by send rate, with a rate
    /// computed from two samples taken sec milliseconds apart.
    /// </summary>
    internal class GETCPU
    {
        SortedList CurListOLD = new SortedList();
        SortedList ByteListOLD = new SortedList();

        System.Diagnostics.PerformanceCounterCategory CatAll2 = null;
        System.Diagnostics.PerformanceCounter sendCount = null;

        System.Diagnostics.PerformanceCounterCategory CatAll = null;
        System.Diagnostics.PerformanceCounter BsCount = null;
        /// <summary>
        /// 开始查询
        /// </summary>
        public void doperchek()
        {
            Console.WriteLine("性能数据:");
            // Runs twice: the first pass only fills the OLD lists, so the computed rate column is
            // 0 for every port then.
            doperchekRun();
            System.Threading.Thread.Sleep(sec);
            Console.WriteLine("性能数据:");
            doperchekRun();
        }

        SortedList CurList = new SortedList();
        SortedList ByteList = new SortedList();
        // One send counter for each port, kept from run to run: NextValue gives a rate only from the
        // second sample of the same counter and instance.
        SortedList SendCounts = new SortedList();
        int sec = 5000;
        public void doperchekRun()
        {
            try
            {
                string getperchek = "portname,bps,bpsnow,totalbyte\r\n";
                CatAll = new System.Diagnostics.PerformanceCounterCategory("Hyper-V Virtual Switch Port");
                BsCount = new System.Diagnostics.PerformanceCounter("Hyper-V Virtual Switch Port", "Bytes/sec");

                foreach (string b in CatAll.GetInstanceNames())
                {
                    BsCount.InstanceName = b;
                    // Add throws on a duplicate key; the lists are cleared at the end of each run
                    // and after a failed one.
                    ByteList.Add(b, BsCount.RawValue);
                }
                
                CatAll2 = new System.Diagnostics.PerformanceCounterCategory("Hyper-V Virtual Switch Port");
                foreach (string a in CatAll2.GetInstanceNames())
                {
                    if (!SendCounts.ContainsKey(a))
                    {
                        sendCount = new System.Diagnostics.PerformanceCounter("Hyper-V Virtual Switch Port", "Bytes Sent/sec");
                        sendCount.InstanceName = a;
                        SendCounts.Add(a, sendCount);
                    }
                    // NextValue on a freshly created counter returns 0 on the first read.
                    CurList.Add(a, (long)((System.Diagnostics.PerformanceCounter)SendCounts[a]).NextValue());
                }

                SortedList CurListOLD2 = new SortedList();
                SortedList ByteListOLD2 = new SortedList();
                
                //上面的代码是取的一个列表的列表CurList,里面是各个端口,值是发送的字节数

                for (int i = 0; i < CurList.Count; i++)
                {
                    //先把这次的字节数保存到CurListOLD2和ByteListOLD2
                    CurListOLD2.Add(CurList.GetKey(i), CurList.GetByIndex(i));
                }
                // ByteList is copied on its own, because a port can appear or go between the two
                // instance queries.
                for (int i = 0; i < ByteList.Count; i++)
                {
                    ByteListOLD2.Add(ByteList.GetKey(i), ByteList.GetByIndex(i));  
                }

           


                //以下是输出流量数据
                long max = -1;
                int maxint = -1;
                while (CurList.Count > 0)
                {
                    for (int i = 0; i < CurList.Count; i++)
                    {
                        // Selection by repeated maximum: each pass picks the largest remaining
                        // send rate (ties go to the later index), prints it and removes it, so
                        // output is in descending order.
                        if ((long)(CurList.GetByIndex(i)) > max || (long)(CurList.GetByIndex(i)) == max)
                        {
                            maxint = i;
                            max = (long)(CurList.GetByIndex(i));
                        }
                    }
                    if (maxint > -1)
                    {
                        if (ByteList.ContainsKey(CurList.GetKey(maxint)))
                        {
                            long bps = 0;
                            if (CurListOLD.Count > 0 && ByteListOLD.ContainsKey(CurList.GetKey(maxint)))
                            {
                                //计算这次和上次发送的字节数增量
                                //得到这次的字节数
                                long nbs = (long)ByteList.GetByIndex(ByteList.IndexOfKey(CurList.GetKey(maxint)));
                                //得到上次的字节数
                                long obs = (long)ByteListOLD.GetByIndex(ByteListOLD.IndexOfKey(CurList.GetKey(maxint)));
                                //得到发送的增量(注意,现实中有可能会得到负数!)
                                bps = nbs - obs;
                                // sec is in milliseconds, so the increase times 1000 / sec gives
                                // bytes per second, e.g. raw totals 5,000,000 then 5,500,000 give
                                // 500,000 * 1000 / 5000 = 100,000. A counter reset can make this
                                // negative.
                                bps = bps * 1000 / sec;

                            }
                            getperchek += CurList.GetKey(maxint) + "," + CurList.GetByIndex(maxint) + "," + bps + "," + ByteList.GetByIndex(ByteList.IndexOfKey(CurList.GetKey(maxint))) + "\r\n";
                        }
                        CurList.RemoveAt(maxint);
                        max = -1;
                        maxint = -1;
                    }
                }
                if (getperchek != "")
                {
                    Console.Write(getperchek);
                }
                
               
                //清空列表Table
                CurListOLD.Clear();
                ByteListOLD.Clear();

                //以上是流量数据

                //以下Copy新传输数据进去Table
                CurListOLD = CurListOLD2;
                ByteListOLD = ByteListOLD2;
                CurList.Clear();
                ByteList.Clear();

            }
            catch (Exception e)
            {
                Console.WriteLine("操作失败" + e.ToString());
                CurList.Clear();
                ByteList.Clear();
            }
           

        }
    }
}
