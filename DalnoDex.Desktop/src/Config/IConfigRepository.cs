using System.Collections.Generic;

namespace DalnoDex.Desktop.Config;

public interface IConfigRepository
{
    AppSettings Load();
    void Save(AppSettings settings);
    string GetProperty(string key);
    void SetProperty(string key, string value);

    /// <summary>
    /// 여러 속성을 단일 트랜잭션으로 저장합니다.
    /// 중간 실패 시 전체 롤백하여 부분 기록을 방지합니다.
    /// </summary>
    void SetProperties(IDictionary<string, string> properties);
}
