using Proxy.Mono.Transport.PrxNetClient.Asf;
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Proxy.Mono.Setting;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Proxy.Mono.Result;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient
{
    internal sealed class AsfDataWriter : IAsfDataWriter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AsfDataWriter(Stream s, bool isSsl, bool needReceiveUpgradeStream)
        {
            transportStream = s;
            if (needReceiveUpgradeStream)
                transportStreamBeforeUpgrade = s;
            needFlush = !isSsl;

            syncSend = new SemaphoreSlim(1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpgradeStream(Stream s, bool isSsl, bool needReceiveUpgradeStream)
        {
            transportStream = s;
            if (needReceiveUpgradeStream)
                transportStreamBeforeUpgrade = s;
            needFlush = !isSsl;
        }


        //------------------------------------------------------------------
        // Medium
        //------------------------------------------------------------------

        /// <summary>
        /// 전송 개시 요구
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        /// <param name="port">전송 개시를 요구하는 포트 번호</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlReqStart(MediumType mediumType, ushort port)
        {
            byte[] buffer =
            {
                (byte) mediumType,
                (byte) Category.Medium,
                (byte) MediumIndex.Control,
                (byte) ControlItem.Req,
                (byte) MediumControlReqIndex.MediumStart,
                (byte) (port/0xFF),
                (byte) (port%0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 전송 중지 요구
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlReqStop(MediumType mediumType)
        {
            byte[] buffer =
            {
                (byte) mediumType,
                (byte) Category.Medium,
                (byte) MediumIndex.Control,
                (byte) ControlItem.Req,
                (byte) MediumControlReqIndex.MediumStop
            };
            Send(buffer);
        }

        /// <summary>
        /// 데이터 압축 설정
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        /// <param name="compType">압축 종류</param>
        /// <param name="level">압축 레벨(0는 속도 우선, 1는 밸런스, 2는 압축률 우선)</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlSetCompression(MediumType mediumType, CompressionType compType, int level)
        {
            byte[] buffer =
            {
                (byte) mediumType,
                (byte) Category.Medium,
                (byte) MediumIndex.Control,
                (byte) ControlItem.Set,
                (byte) MediumControlSetIndex.CompressionType,
                (byte) compType,
                (byte) level
            };
            Send(buffer);
        }

        /// <summary>
        /// PrxyExec 식별 Guild전송
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        /// <param name="exeGuid">PrxyExec 식별 Guild</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlFyiControlIdGUID(MediumType mediumType, Guid exeGuid)
        {
            var guidBytes = exeGuid.ToByteArray();

            var buffer = new byte[5 + guidBytes.Length];

            buffer[0] = (byte) mediumType;
            buffer[1] = (byte) Category.Medium;
            buffer[2] = (byte) MediumIndex.Control;
            buffer[3] = (byte) ControlItem.Fyi;
            buffer[4] = (byte) MediumControlFyiIndex.ControlIdGUID;
            Array.Copy(guidBytes, 0, buffer, 5, guidBytes.Length);

            Send(buffer);
        }

        /// <summary>
        /// 실제 프로토콜 통지
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumControlFyiActualProtocol(ushort port)
        {
            byte[] buffer =
            {
                (byte) Category.Medium,
                (byte) MediumIndex.Control,
                (byte) ControlItem.Fyi,
                (byte) MediumControlFyiIndex.ActualProtocol,
                (byte) (port/0xFF),
                (byte) (port%0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 매체 시동
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumStart(MediumType mediumType)
        {
            byte[] buffer =
            {
                (byte) mediumType,
                (byte) Category.Medium,
                (byte) MediumIndex.Start
            };
            Send(buffer);
        }

        /// <summary>
        /// 매체 정지
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMediumStop(MediumType mediumType)
        {
            byte[] buffer =
            {
                (byte) mediumType,
                (byte) Category.Medium,
                (byte) MediumIndex.Stop
            };
            Send(buffer);
        }


        //------------------------------------------------------------------
        // Sys
        //------------------------------------------------------------------
        /// <summary>
        /// 버젼  체크 요구
        /// </summary>
        /// <param name="versionList">버젼 리스트</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqVersionCheck(ushort[] versionList)
        {
            byte[] buffer =
            {
                (byte) Category.Sys,
                (byte) SysIndex.Req,
                (byte) SysReqIndex.VersionCheck,
                (byte) (versionList[0]/0xFF),
                (byte) (versionList[0]%0xFF),
                (byte) (versionList[1]/0xFF),
                (byte) (versionList[1]%0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 버젼  통지
        /// </summary>
        /// <param name="version">버젼 정보</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiVersion(ushort version)
        {
            byte[] buffer =
            {
                (byte) Category.Sys,
                (byte) SysIndex.Fyi,
                (byte) SysFyiIndex.Version,
                (byte) (version/0xFF),
                (byte) (version%0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 자사 권메・(Allowed Compatibility Protocols) 통지
        /// </summary>
        /// <param name="acp">권메 플래그</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiAcp(uint acp)
        {
            byte[] buffer =
            {
                (byte) Category.Sys,
                (byte) SysIndex.Fyi,
                (byte) SysFyiIndex.ACP,
                (byte) (acp >> 24 & 0xFF),
                (byte) (acp >> 16 & 0xFF),
                (byte) (acp >> 8 & 0xFF),
                (byte) (acp & 0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 응용프로그램 요구
        /// </summary>
        /// <param name="application">대상 응용프로그램명</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqApplication(string application)
        {
            var appBytes = Endian.StringToBytesWithLength(application);

            var buffer = new byte[3 + appBytes.Length];

            buffer[0] = (byte) Category.Sys;
            buffer[1] = (byte) SysIndex.Req;
            buffer[2] = (byte) SysReqIndex.Application;
            Array.Copy(appBytes, 0, buffer, 3, appBytes.Length);

            Send(buffer);
        }

        /// <summary>
        /// 유저 ID 통지
        /// </summary>
        /// <param name="userId">유저 ID</param>
        /// <param name="exeGuid">PrxyExec 식별 Guild</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiUserId(string userId, Guid exeGuid)
        {
            byte[] guidBytes = exeGuid.ToByteArray();
            byte[] userIDBytes = Endian.StringToBytesWithLength(userId);

            byte[] buffer = new byte[3 + guidBytes.Length + userIDBytes.Length];
            buffer[0] = (byte) Category.Sys;
            buffer[1] = (byte) SysIndex.Fyi;
            buffer[2] = (byte) SysFyiIndex.UserClientId;
            Array.Copy(guidBytes, 0, buffer, 3, guidBytes.Length);
            Array.Copy(userIDBytes, 0, buffer, 3 + guidBytes.Length, userIDBytes.Length);

            Send(buffer);
        }

        /// <summary>
        /// 유저 ID 및 등록코드 통지(Reverse지원 army 사용)
        /// </summary>
        /// <param name="userId">유저ID</param>
        /// <param name="exeGuid">PrxyExec식별GUID</param>
        /// <param name="registGuid">서비스등록GUID</param>
        /// <param name="udid">UDID정보</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiUserIdEx(string userId, Guid exeGuid, Guid registGuid, string udid)
        {
            byte[] guidBytes = exeGuid.ToByteArray();
            byte[] registGuidBytes = registGuid.ToByteArray();
            byte[] userIDBytes = Endian.StringToBytesWithLength(userId);
            byte[] udidBytes = Endian.StringToBytesWithLength(udid);

            byte[] buffer = new byte[4 + guidBytes.Length + userIDBytes.Length + registGuidBytes.Length + udidBytes.Length];
            buffer[0] = (byte)Category.Sys;
            buffer[1] = (byte)SysIndex.Fyi;
            buffer[2] = (byte)SysFyiIndex.UserClientIdEx;
            Array.Copy(guidBytes, 0, buffer, 4, guidBytes.Length);
            Array.Copy(registGuidBytes, 0, buffer, 4 + guidBytes.Length, registGuidBytes.Length);
            Array.Copy(userIDBytes, 0, buffer, 4 + guidBytes.Length + registGuidBytes.Length, userIDBytes.Length);
            Array.Copy(udidBytes, 0, buffer, 4 + guidBytes.Length + registGuidBytes.Length + userIDBytes.Length, udidBytes.Length);


            Send(buffer);
        }

        /// <summary>
        /// 소~속 서버 CONNECT 요구
        /// </summary>
        /// <param name="itemName">CONNECT   대상(AppSink명|ExeName)</param>
        /// <param name="env">전송 정보</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqConnect(ItemNameType itemName, string env)
        {
            var envBytes = Endian.StringToBytesEndianWithLength(env);

            var buffer = new byte[3 + envBytes.Length];

            buffer[0] = (byte) Category.Sys;
            buffer[1] = (byte) SysIndex.Req;

            buffer[2] = (byte) (itemName == ItemNameType.AppSinkName
                ? SysReqIndex.ConnectAppSinkName
                : SysReqIndex.ConnectExeName);

            Array.Copy(envBytes, 0, buffer, 3, envBytes.Length);

            Send(buffer);
        }

        /// <summary>
        /// 역방향 접속 시작용 ID 요구
        /// </summary>
        /// <param name="appSinkName"> 역방향 접속 대상 AppSink명</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqRevConnectId(string appSinkName)
        {
            var app = Endian.StringToBytesEndianWithLength(appSinkName);

            var buffer = new byte[3 + app.Length];

            buffer[0] = (byte) Category.Sys;
            buffer[1] = (byte) SysIndex.Req;
            buffer[2] = (byte) SysReqIndex.RevConnectId;

            Array.Copy(app, 0, buffer, 3, app.Length);

            Send(buffer);
        }

        /// <summary>
        /// AppSink 접속 통지
        /// </summary>
        /// <param name="appSinkName">AppSink명</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiAppSinkAttached(string appSinkName)
        {
            var app = Endian.StringToBytesEndianWithLength(appSinkName);

            var buffer = new byte[3 + app.Length];

            buffer[0] = (byte) Category.Sys;
            buffer[1] = (byte) SysIndex.Fyi;
            buffer[2] = (byte) SysFyiIndex.AppSinkAttached;

            Array.Copy(app, 0, buffer, 3, app.Length);

            Send(buffer);
        }

        /// <summary>
        /// 에러 코드 통지
        /// </summary>
        /// <param name="errorCode">에러 코드</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiErrorCode(int errorCode)
        {
            byte[] buffer =
            {
                (byte) Category.Sys,
                (byte) SysIndex.Fyi,
                (byte) SysFyiIndex.Error,
                (byte) (errorCode >> 24 & 0xFF),
                (byte) (errorCode >> 16 & 0xFF),
                (byte) (errorCode >> 8 & 0xFF),
                (byte) (errorCode & 0xFF)
            };
            Send(buffer);
        }

        /// <summary>
        /// 암호화 요구
        /// </summary>
        /// <param name="isFront">암호화 플래그</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqEncryption(bool isFront)
        {
            byte[] buffer =
            {
                (byte) Category.Sys,
                (byte) SysIndex.Req,
                (byte) SysReqIndex.Encryption,
                (byte) (isFront ? 1 : 0)
            };

            Send(buffer);
        }

        /// <summary>
        /// 암호화 설정
        /// </summary>
        /// <param name="isFront">암호화 플래그</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysSetEncryption(bool isFront)
        {
            byte[] buffer =
            {
                (byte) Category.Sys,
                (byte) SysIndex.Set,
                (byte) SysSetIndex.Encryption,
                (byte) (isFront ? 1 : 0)
            };
            Send(buffer);
        }

        /// <summary>
        /// 참조값 통지
        /// </summary>
        /// <param name="referenceValue">참조값</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiAppReferenceValue(string referenceValue)
        {
            var app = Endian.StringToBytesEndianWithLength(referenceValue);

            var buffer = new byte[3 + app.Length];

            buffer[0] = (byte) Category.Sys;
            buffer[1] = (byte) SysIndex.Fyi;
            buffer[2] = (byte) SysFyiIndex.ReferenceValue;

            Array.Copy(app, 0, buffer, 3, app.Length);

            Send(buffer);
        }

        /// <summary>
        /// AppSink 지정 옵션 통지
        /// </summary>
        /// <param name="appOption">AppSink 옵션</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiAppOptions(APPOPTION[] appOption)
        {
            var sb = new List<byte> {(byte) Category.Sys, (byte) SysIndex.Fyi, (byte) SysFyiIndex.AppOptions};

            foreach (APPOPTION item in appOption)
            {
                byte[] idBytes = item.Id.PadRightZero(16).ToAsciiByteArray();
                byte[] varBytes = item.Var;
                byte[] valBytes = item.Val;
                byte[] rtnBytes = new[] {item.Flags};

                sb.AddRange(Endian.StringToBytesWithLength(idBytes));
                sb.AddRange(Endian.StringToBytesWithLength(varBytes));
                sb.AddRange(Endian.StringToBytesWithLength(valBytes));
                sb.AddRange(Endian.StringToBytesWithLength(rtnBytes));
            }

            byte[] buffer = sb.ToArray();

            Send(buffer);
        }

        /// <summary>
        /// 메시지 표시 요구
        /// </summary>
        /// <param name="mediumType">매체 타입</param>
        /// <param name="forceValue">기록 강제값</param>
        /// <param name="oneMinutesForceValue">1분간 기록 강제값</param>
        /// <param name="message">메시지</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiShowMessage(MediumType mediumType, uint forceValue, ushort oneMinutesForceValue,
            string message)
        {
            var sb = new List<byte>
            {
                (byte) Category.Sys,
                (byte) SysIndex.Fyi,
                (byte) SysFyiIndex.ShowMessage,
                (byte) mediumType
            };

            // Convert force value
            sb.Add((byte) (forceValue >> 16 & 0xFF));
            sb.Add((byte) (forceValue >> 8 & 0xFF));
            sb.Add((byte) (forceValue & 0xFF));
            sb.Add((byte) (oneMinutesForceValue/0xFF));
            sb.Add((byte) (oneMinutesForceValue%0xFF));
            sb.AddRange(message.ToAsciiByteArray());
            sb.Add(0x00);

            Send(sb.ToArray());
        }

        /// <summary>
        /// 버전 상세 통지
        /// </summary>
        /// <param name="version">전송 버전</param>
        /// <param name="virtualProtcol">가상 프로토콜</param>
        /// <param name="plugin_version">플러그인 지원 버전 송신 File</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiVersionDetail(ushort version, ushort virtualProtcol, ushort[] plugin_version)
        {
            int length = plugin_version?.Length ?? 0;
            int size = 7 + (length*2);
            byte[] versionDetail = new byte[size];

            versionDetail[0] = (byte) Category.Sys;
            versionDetail[1] = (byte) SysIndex.Fyi;
            versionDetail[2] = (byte) SysFyiIndex.VersionDetail;
            versionDetail[3] = (byte) (version/0xFF);
            versionDetail[4] = (byte) (version%0xFF);
            versionDetail[5] = (byte) (virtualProtcol/0xFF);
            versionDetail[6] = (byte) (virtualProtcol%0xFF);

            if (length > 0)
            {
                for (int i = 0; i < length; ++i)
                {
                    versionDetail[7 + (i*2)] = (byte) (plugin_version[i]/0xFF);
                    versionDetail[8 + (i*2)] = (byte) (plugin_version[i]%0xFF);
                }
            }

            Send(versionDetail);
        }

        /// <summary>
        /// TLS 요구
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysReqTLS()
        {
            var buffer = new byte[]
            {
                (byte) Category.Sys
                , (byte) SysIndex.Req
                , (byte) SysReqIndex.TLSrequest
            };

            Send(buffer);
        }

        /// <summary>
        /// Inet v6 정보 통지
        /// </summary>
        /// <param name="endUserIp"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSysFyiEnduserClientAddr(string endUserIp)
        {
            var enduserIpBytes = Endian.StringToBytesWithLength(endUserIp);

            var buffer = new byte[3 + enduserIpBytes.Length];

            buffer[0] = (byte) Category.Sys;
            buffer[1] = (byte) SysIndex.Fyi;
            buffer[2] = (byte) SysFyiIndex.EndUserIp;

            Array.Copy(enduserIpBytes, 0, buffer, 3, enduserIpBytes.Length);

            Send(buffer);
        }

        public ICryptoV6 Cryptography { [MethodImpl(MethodImplOptions.NoInlining)] private set; [MethodImpl(MethodImplOptions.NoInlining)] get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCryptography(ICryptoV6 m)
        {
            Cryptography = m;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableEncryption()
        {
            this.needEncryption = true;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendWithoutLock(byte[] data, int offset, int count)
        {
            this.Log.Trace("[Stream WRITE] ==> :" + data.Length );

            transportStream.Write(data, offset, count);
            if (needFlush) transportStream.Flush();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Send(byte[] data)
        {
            int use_stream = 0;

            try
            {
                syncSend.Wait();
                {
                    if(transportStreamBeforeUpgrade != null)
                    {
                        transportStreamBeforeUpgrade.Write(data, 0, data.Length);
                        transportStreamBeforeUpgrade.Flush();
                        use_stream = 1;
                    }
                    else
                    {                     
                        var encryptionData = Cryptography.Encrypt(data);
                        SendWithoutLock(encryptionData, 0, encryptionData.Length);
                        if (this.needFlush)
                            transportStream.Flush();
                    }

                }
            }
            finally
            {         
                if (use_stream == 0)   
                    syncSend.Release();
            }
        }

        private InstanceLogger Log
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return LoggerFactory.GetLogger(this.GetType().Assembly.GetName().Name); }
        }

        private ICryptoV6 co;
        private Stream transportStream;
        private Stream transportStreamBeforeUpgrade;
        private bool needEncryption;
        private bool needFlush;
        private bool encrypt;
        private SemaphoreSlim syncSend;
        private InstanceLogger instanceLogger;
    }
}
