namespace DorvaVia.Core.Protocol;

// ---------------------------------------------------------------
// 원격제어(사람 조작) 채널 — 제어 대상의 화면·입력을 받아온다.
// ---------------------------------------------------------------

/// <summary>입장(슬롯 가입) 요청. 중계의 슬롯 입장 메시지에 실어 보낸다.</summary>
public sealed record Hello(string Name, string? Token = null, int Slot = 0,
    bool MultiHost = false, bool GroupFiles = false, bool Agent = false,
    string? Device = null, bool Unattended = false, bool Resumable = false,
    string? ResumeToken = null);

/// <summary>입장 응답. 클라이언트 id와 재접속용 토큰을 내려보낸다.</summary>
public sealed record Welcome(string ClientId, string? ResumeToken = null,
    int ResumeSeconds = 0, bool Resumed = false);

/// <summary>원격제어 연결 요청 — 대상 단말의 ID로 보낸다.</summary>
public sealed record ConnectRequest(
    string TargetId,
    string? FromId = null,
    string? FromName = null,
    string? AccessPassword = null,
    bool PeerView = false);

/// <summary>연결 요청 응답.</summary>
public sealed record ConnectResponse(string ViewerId, bool Accepted, string? Reason = null);

/// <summary>진행 중인 수락 요청 취소 알림.</summary>
public sealed record ConnectCancel(string? ViewerId = null);

/// <summary>입력 잠금 상태.</summary>
public sealed record InputLock(bool Locked);

/// <summary>보기 모드 전환.</summary>
public sealed record ViewVisibility(bool Visible);

/// <summary>공유함의 파일 하나를 요청한다. Hint는 파일명.</summary>
public sealed record FileRequest(string? Hint = null);
