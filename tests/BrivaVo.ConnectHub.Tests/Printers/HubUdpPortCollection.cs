namespace BrivaVo.ConnectHub.Tests.Printers
{
    /// <summary>
    /// Communication を作るテスト（UDP 9500 をすべてのアドレスで使う）と、クラウドのスタンドインのハブのバージョンを
    /// 変えるテストは、この集まりで 1 つずつ動かす
    /// </summary>
    [CollectionDefinition("HubUdpPort", DisableParallelization = true)]
    public class HubUdpPortCollection
    {
    }
}
