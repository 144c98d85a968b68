using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Talvenix.Agent
{
    // Узнаём, кто установил TCP-соединение к нашему loopback-слушателю, и проверяем,
    // что вызывающий процесс работает в той же пользовательской сессии, что и Talvenix.Agent.
    public static class CallerCheck
    {
        // IP Helper API (GetExtendedTcpTable) объявлен вручную, поэтому нужна своя MIB-структура.
        // Порты в таблице хранятся в сетевом порядке байт, TCP_TABLE_OWNER_PID_CONNECTIONS
        // отдаёт соединения вместе с PID владельца.
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint state, localAddr, localPort, remoteAddr, remotePort, owningPid;
        }
        private const int AF_INET = 2, TCP_TABLE_OWNER_PID_CONNECTIONS = 4;
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, int tblClass, uint reserved);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        // Если задано, подменяет номер текущей сессии при сравнении.
        public static int? FakeOwnSession;

        private static int Port(uint dw)
        {
            // Swaps the two low bytes from network to host order and ignores the upper 16 bits;
            // port 8080 reads as 0x901F and becomes 0x1F90.
            return (((int)dw) & 0xFF) << 8 | ((int)dw >> 8) & 0xFF;
        }

        public static uint CallerPid(int clientPort, int serverPort)
        {
            int size = 0;
            // A call with a null buffer only reports the required size, so its result is ignored.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_CONNECTIONS, 0);
            // The table can grow between calls, so this retries up to three times and then reports
            // no caller.
            for (int attempt = 0; attempt < 3; attempt++) {
                IntPtr buf = Marshal.AllocHGlobal(size);
                try {
                    uint r = GetExtendedTcpTable(buf, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_CONNECTIONS, 0);
                    // The call has updated size to the new requirement, and finally frees the old
                    // buffer before the next attempt.
                    if (r == 122) continue; // ERROR_INSUFFICIENT_BUFFER: таблица успела вырасти
                    if (r != 0) return 0;
                    int n = Marshal.ReadInt32(buf);
                    int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                    // Rows follow the 4-byte entry count; six uints give 24-byte rows with no
                    // padding.
                    IntPtr p = new IntPtr(buf.ToInt64() + 4);
                    for (int i = 0; i < n; i++) {
                        MIB_TCPROW_OWNER_PID row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(new IntPtr(p.ToInt64() + (long)i * rowSize), typeof(MIB_TCPROW_OWNER_PID));
                        // Only the client's own row has our server port as its remote port. Only
                        // the IPv4 table is read.
                        if (Port(row.localPort) == clientPort && Port(row.remotePort) == serverPort) return row.owningPid;
                    }
                    return 0;
                } finally {
                    Marshal.FreeHGlobal(buf);
                }
            }
            return 0;
        }

        // Работает ли установивший соединение процесс в нашей (панельной) сессии пользователя.
        public static bool SameSession(IPEndPoint remote, int serverPort)
        {
            if (remote == null) return false;
            uint pid = CallerPid(remote.Port, serverPort);
            // PID 0 means no matching row, so the caller is rejected.
            if (pid == 0) return false;
            uint sid;
            if (!ProcessIdToSessionId(pid, out sid)) return false;
            int own = FakeOwnSession ?? Process.GetCurrentProcess().SessionId;
            return (int)sid == own;
        }
    }
}
