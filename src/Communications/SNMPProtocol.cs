/*
 * Builds and sends a single SNMPv1 get or get-next request over UDP and returns the raw reply.
 * MakeSnmpSendPacket encodes the OID as base-128 subidentifiers and writes the message header,
 * community, PDU, request id, error fields and one varbind with a null value into the caller's
 * buffer, returning the byte count. Get then opens a datagram socket with send and receive
 * timeouts, sends those bytes to port 161 of the target and waits for one datagram. The constants
 * hold ASN.1 tag values and SNMP message and error codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BrivaVo.ConnectHub.Core.Communications
{
  public static class SNMPProtocol
  {
    //
    // http://www.ietf.org/rfc/rfc1157
    //
    public static readonly byte MAXOID_LEN = 128;
    public static readonly byte ASN_INTEGER = 0x02;
    public static readonly byte ASN_OCTET_STR = 0x04;
    public static readonly byte ASN_NULL = 0x05;
    public static readonly byte ASN_OBJECT_ID = 0x06;

    public static readonly byte ASN_SEQUENCE = 0x10;
    //  0x20以上はASN.1の規格による。シーケンス、SNMPのGetNextだと果たすべき役割に異なりがある
    public static readonly byte ASN_CONSTRUCTOR = 0x20;

    public static readonly byte ASN_CONTEXT = 0x80;
    /// <summary>
    /// ASN_CONTEXT and ASN_LONG_LEN share 0x80. As a tag bit it marks the context class; as a
    /// length byte it flags long form.
    /// </summary>
    public static readonly byte ASN_LONG_LEN = 0x80;

    public static readonly byte SNMP_PORT = 161;
    public static readonly short SNMP_MAX_LEN = 1500;

    public static readonly byte SNMP_VERSION_1 = 0x00;
    public static readonly byte SNMP_VERSION_2 = 0x01;
    public static readonly byte SNMP_VERSION_3 = 0x03;

    /// <summary>
    /// Combining 0x80, 0x20 and the low number gives the PDU tags, so GET is 0xA0, GETNEXT 0xA1 and
    /// GETRESPONSE 0xA2.
    /// </summary>
    public static readonly byte SNMP_MSG_GET = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x0);
    public static readonly byte SNMP_MSG_GETNEXT = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x1);
    public static readonly byte SNMP_MSG_GETRESPONSE = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x2);
    public static readonly byte SNMP_MSG_SET = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x3);
    public static readonly byte SNMP_MSG_GETBULK = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x5);
    public static readonly byte SNMP_MSG_INFORMREQUEST = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x6);
    public static readonly byte SNMP_MSG_SNMPV2_TRAP = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x7);
    public static readonly byte SNMP_MSG_REPORT = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x8);

    // community
    public static readonly string DEFAULT_COMMUNITY = "public";

    // error_status
    public static readonly byte SNMP_ERR_NOERROR = 0x0;
    public static readonly byte SNMP_ERR_TOOBIG = 0x1;
    public static readonly byte SNMP_ERR_NOSUCHNAME = 0x2;
    public static readonly byte SNMP_ERR_BADVALUE = 0x3;
    public static readonly byte SNMP_ERR_READONLY = 0x4;
    public static readonly byte SNMP_ERR_GENERR = 0x5;
    public static readonly byte MAX_SNMP_ERR = 0x5;

    //
    // SNMPテスト
    //
    public static int Get(byte[] response, IPAddress ipAddress, string request, uint[] mibdata, string community, int sendtimeout = 2000, int recvtimeout = 2000)
    {
      var packet = new byte[1024];
      // 暫定処置、今後切り替えられる可能性がある。サーバー側のMIB定義、理解しきれなかった
      if (community == "")
      { community = DEFAULT_COMMUNITY; }

      // SNMPリクエスト作成
      var packetsize = MakeSnmpSendPacket(packet, request, mibdata, community);

      // 送信
      // Socketインスタンス作成
      using var soc = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      // Both timeouts are in milliseconds. An expired receive timeout surfaces as a
      // SocketException from ReceiveFrom and is reported as -1.
      soc.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, sendtimeout);   // ms
      soc.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, recvtimeout);// ms
      IPEndPoint endpoint = new IPEndPoint(ipAddress, SNMP_PORT);
      // SnmpResponse
      System.Net.EndPoint remoteEndpoint = endpoint;
      try
      {
        // 送信失敗ではここでエラー
        soc.SendTo(packet, packetsize, SocketFlags.None, endpoint);
      }
      catch (SocketException)
      {
        packet[0] = 0xFF;
        return -1;
      }

      // 受信
      int recvbyte = 0;
      try
      {
        // ReceiveFrom fills response from index 0 and returns the datagram size. remoteEndpoint is
        // overwritten with the sender's address but is not compared with the target.
        recvbyte = soc.ReceiveFrom(response, ref remoteEndpoint);
      }
      catch (SocketException)
      {
        packet[0] = 0xFF;
        return -1;
      }

      return recvbyte;
    }

    public static int MakeSnmpSendPacket(byte[] packet, string request, uint[] mibdata, string community)
    {
      // mibdata配列はMIBを.で区切った順に一個ずつ
      // ex. "1.0.2388.3.20.90.1.13.1.1.7.1.1" → [1,0,2388,3,20,90,1,13,1,1,7,1,1]
      //
      // もう一つ問題があって、mibは数値を40で割って切捨したら、残りの値が必ずしも0~128ではない
      // 仕様ではバイト数は可変長にしましょう、ということで、160は[255, 32]となる
      // ここで255、32は8桁ではなく、7桁で、最上桁の1は可変長を意味する。そのため255が2桁までとなる
      // つまりはバイナリ codeを作る前の数値だと、8桁から7桁に変換する必要がある
      // その変換結果が128以上ならば、次の桁を意味する1をくっつける

      #region mibバイナリ化

      var mibCode = new List<byte> { };
      // The first two arcs share one byte as first*40+second, e.g. 1.3 gives 43. mibdata must hold
      // at least two elements, or the indexing throws.
      mibCode.Add((byte)(mibdata[0] * 40 + mibdata[1]));
      for (var i = 2; i < mibdata.Length; i++)
      {
        var origData = mibdata[i];

        var tmpdata = new List<byte>();
        bool nextFlg = false;
        // Emits the arc in 7-bit groups from the least significant upward, and every group after
        // the first gets 0x80. After the reversal, that bit is set on all but the last byte. E.g.
        // 2388 gives 84, then 18|128 = 146, so the result is [146, 84].
        do
        {
          byte tmpbyte = (byte)(origData % 128);
          if (nextFlg)
          { tmpbyte |= 128; }
          tmpdata.Add(tmpbyte);
          origData /= 128;
          nextFlg = true;
        } while (0 < origData);

        // 逆から読む
        tmpdata.Reverse();

        mibCode.AddRange(tmpdata);
      }
      var mibBytes = mibCode.ToArray();

      #endregion mibバイナリ化

      var mibdatasize = mibBytes.Length;

      var communityBytes = Encoding.ASCII.GetBytes(community);
      var communitySize = communityBytes.Length;

      // 29 is exactly the number of fixed tag, length and value bytes written below, so packetsize
      // equals idx at the end. E.g. "public" (6 bytes) with a 10-byte OID gives 45, and an outer
      // length byte of 43.
      var packetsize = 29 + communitySize + mibdatasize;//29はすこし大きめなのは辻褄合わせ, ASN.1の規格での決め事は現れるごとに +2

      var idx = 0;
      // ヘッダ
      //  HEADER Sequence(ASN_SEQUENCE and ASN_CONSTRUCTOR), 可変長で総バイト数(バイナリ変換後), 2引いたのは、Sequenceの仕様からくる
      packet[idx++] = (byte)(ASN_SEQUENCE | ASN_CONSTRUCTOR);
      // Each length is a single short-form byte written via Convert.ToByte, so a packetsize above
      // 257 throws OverflowException instead of producing a packet.
      packet[idx++] = Convert.ToByte(packetsize - 2);
      // GetRequest
      //  SNMP VERSION ASN_INTEGER固定, byte数 1 バージョン情報で固定長、"00000000 "でVer.1
      packet[idx++] = ASN_INTEGER;
      packet[idx++] = 0x01;
      packet[idx++] = SNMP_VERSION_1;
      //  COMMUNITY STR ASN_OCTET_STR固定, 可変長(バイナリ変換後), コミュニティデータ
      packet[idx++] = ASN_OCTET_STR;
      packet[idx++] = Convert.ToByte(communitySize);
      for (var i = 0; i < communityBytes.Length; i++)
      { packet[idx++] = communityBytes[i]; }
      // SNMP REQUEST
      //  リクエスト: SNMP_MSG_GET 4ビットで読みだしだったから？
      if (request == "get")
      { packet[idx++] = SNMP_MSG_GET; }
      else
      { packet[idx++] = SNMP_MSG_GETNEXT; }
      // PDU content is request id 6 + two error fields 3 each + list header 2 + varbind header 2 +
      // OID 2+m + null 2, which is 0x14 + m.
      packet[idx++] = Convert.ToByte(0x14 + mibdatasize);//0x14は、多目に見積もり
      // The request id is the current process id written big-endian in four bytes, so every
      // request from one process carries the same id.
      var reqid = (uint)Process.GetCurrentProcess().Id;
      packet[idx++] = ASN_INTEGER;
      packet[idx++] = 0x04;	 // 32 bits
      packet[idx++] = (byte)((reqid >> 24) & 0xff);
      packet[idx++] = (byte)((reqid >> 16) & 0xff);
      packet[idx++] = (byte)((reqid >> 8) & 0xff);
      packet[idx++] = (byte)((reqid) & 0xff);
      // 一旦エラー判定は無視
      //  FIELD_ERROR_STATUS
      packet[idx++] = ASN_INTEGER;
      packet[idx++] = 0x01;	 // 8 bits
      packet[idx++] = 0x00;
      //  FIELD_ERROR_INDEX
      packet[idx++] = ASN_INTEGER;
      packet[idx++] = 0x01;	 // 8 bits
      packet[idx++] = 0x00;
      // FIELD_VALUE_LIST
      //  MIB情報
      packet[idx++] = (byte)(ASN_SEQUENCE | ASN_CONSTRUCTOR);
      // The varbind list holds one varbind of 2 header + 2+m OID + 2 null bytes, giving 6+m; the
      // inner varbind content is 4+m.
      packet[idx++] = Convert.ToByte(0x06 + mibdatasize);
      packet[idx++] = (byte)(ASN_SEQUENCE | ASN_CONSTRUCTOR);
      packet[idx++] = Convert.ToByte(0x06 + mibdatasize - 0x02);
      packet[idx++] = ASN_OBJECT_ID;
      packet[idx++] = Convert.ToByte(mibdatasize);//可変長なのでバイナリ変換後
      for (var i = 0; i < mibdatasize; i++)
      { packet[idx++] = mibBytes[i]; }
      packet[idx++] = ASN_NULL;
      packet[idx++] = 0;

      return packetsize;
    }
  }
}
