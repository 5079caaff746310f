using System;

namespace SolvaVo.App.FreeSMS
{
    /// <summary>
    /// SMS 서비스를 한 클래스로 표현하는 인터페이스.
    /// </summary>
    public interface ISMSProvider
    {
        /// <summary>
        /// SMS 서비스를 사용하고 있는 [로컬] 플러그인의 이름을 가져옵니다.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// 전송 내역 조회 기능을 사용할 수 있는가를 가져옵니다.
        /// </summary>
        bool SupportsHistory { get; }
        /// <summary>
        /// 주소록 가져오기 기능을 사용할 수 있는가를 가져옵니다.
        /// </summary>
        bool SupportsAddressBook { get; }

        /// <summary>
        /// 지정한 사용자가 제 자신의 사용자인지 확인을 수행합니다.
        /// </summary>
        /// <param name="id">사용자를 식별하는데 사용할 ID 입니다. 제공자에 따라 ID는 사용자의 전화번호가 되거나 제공자 자체의 사용자 아이디가 될 수 있습니다.</param>
        /// <param name="password">사용자가 입력한 비밀번호입니다.</param>
        /// <exception cref="InvalidOperationException">인증에 실패하였거나 인증을 수행할 수 없는 경우 발생합니다.</exception>
        void Login(string id, string password);

        /// <summary>
        /// 해당 SMS 서비스의 계정으로 들어온 문자메시지 수를 가져옵니다.
        /// </summary>
        AccountStatus GetStatus();

        /// <summary>
        /// SMS 메시지를 보냅니다.
        /// </summary>
        /// <param name="package">SMS 패키지</param>
        /// <exception cref="InvalidOperationException">SMS 전송이 실패하였습니다.</exception>
        void Send(SMS package);

        /// <summary>
        /// 전송 내역을 가져옵니다. 기간은 서버 제공 최대 기간만큼 최대 1년 이내입니다.
        /// </summary>
        /// <exception cref="NotSupportedException">해당 플러그인은 이 메서드를 지원하지 않습니다.</exception>
        /// <exception cref="InvalidOperationException">전송내역 조회가 실패하였습니다.</exception>
        SentHistory[] GetHistories();

        /// <summary>
        /// 이 메서드를 지원하는 서비스의 주소록을 가져옵니다.
        /// </summary>

        Contact[] GetAddressBook();
    }
}
