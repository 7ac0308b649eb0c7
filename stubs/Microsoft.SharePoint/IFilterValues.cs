// Stand-in for SharePoint's filter connection types (Microsoft.SharePoint.WebPartPages): the interface a
// filter provider implements and the parameters a consumer announces to it.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.WebPartPages {
  public interface IFilterValues {
    string ParameterName {get;}
    ReadOnlyCollection<string> ParameterValues {get;}
    void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
  }

  public class ConsumerParameter {
    public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities) {
      Name = name;
      Capabilities = capabilities;
    }

    public string Name {get; private set;}
    public ConsumerParameterCapabilities Capabilities {get; private set;}
  }

  [Flags]
  public enum ConsumerParameterCapabilities {
    SupportsSingleValue = 1,
    SupportsMultipleValues = 2,
    SupportsAllValue = 4
  }
}
