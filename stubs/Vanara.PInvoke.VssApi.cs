// Stand-in for the interfaces of the Vanara.PInvoke.VssApi package, which no registry serves here.
// They are empty: the VSS writer interface only names them as parameter types.
namespace Vanara.PInvoke.VssApi
{
	/// <summary>Stand-in for the writer metadata document of the Vanara.PInvoke.VssApi package.</summary>
	public interface IVssCreateWriterMetadata { }

	/// <summary>Stand-in for the writer components of the Vanara.PInvoke.VssApi package.</summary>
	public interface IVssWriterComponents { }

	/// <summary>Stand-in for the extended writer metadata document of the Vanara.PInvoke.VssApi package.</summary>
	public interface IVssCreateWriterMetadataEx { }
}
