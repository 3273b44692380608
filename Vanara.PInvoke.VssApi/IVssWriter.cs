using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke.VssApi
{
	/// <summary>
	/// <para>An interface that is implemented by the VSS writer.</para>
	/// <para>
	/// Each method handles one event raised by the VSS infrastructure during a backup, snapshot or restore and reports whether the writer
	/// handled it successfully.
	/// </para>
	/// </summary>
	internal interface IVssWriter
	{
		/// <summary>Called by the VSS infrastructure so that the writer can describe its components.</summary>
		/// <param name="pMetadata">Metadata document that the writer fills in with the components it takes part with.</param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnIdentify(IVssCreateWriterMetadata pMetadata);

		/// <summary>Called by the VSS infrastructure to enable writers to prepare for a backup.</summary>
		/// <param name="pComponent">
		/// The components that the writer can use to identify and change the components that it handles for this event.
		/// </param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnPrepareBackup(IVssWriterComponents pComponent);

		/// <summary>Called by the VSS infrastructure to enable the VSS writer to perform any pre-snapshot processing.</summary>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnPrepareSnapshot();

		/// <summary>Called by the VSS infrastructure to freeze application I/O on the data files.</summary>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnFreeze();

		/// <summary>Called by the VSS infrastructure to thaw (continue) I/O on the frozen data files.</summary>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnThaw();

		/// <summary>Called by the VSS infrastructure to abort a pending shadow copy backup or restore of the data.</summary>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnAbort();

		/// <summary>Called by the VSS infrastructure after the backup of the writer's data has finished.</summary>
		/// <param name="pComponent">
		/// The components that the writer can use to identify and change the components that it handles for this event.
		/// </param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnBackupComplete(IVssWriterComponents pComponent);

		/// <summary>Called by the VSS infrastructure when a backup shuts down.</summary>
		/// <param name="SnapshotSetId">Identifier of the shadow copy set.</param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnBackupShutdown(Guid SnapshotSetId);

		/// <summary>Called by the VSS infrastructure to enable the writers to prepare for a restore operation.</summary>
		/// <param name="pComponent">
		/// The components that the writer can use to identify and change the components that it handles for this event.
		/// </param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnPreRestore(IVssWriterComponents pComponent);

		/// <summary>Called by the VSS infrastructure to enable the writers to take appropriate action after a restore.</summary>
		/// <param name="pComponent">
		/// The components that the writer can use to identify and change the components that it handles for this event.
		/// </param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnPostRestore(IVssWriterComponents pComponent);

		/// <summary>Called by the VSS infrastructure to enable writers to take appropriate action after a snapshot has finished.</summary>
		/// <param name="pComponent">
		/// The components that the writer can use to identify and change the components that it handles for this event.
		/// </param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnPostSnapshot(IVssWriterComponents pComponent);

		/// <summary>Called by the VSS infrastructure to enable writers to back off I/O activity on a given volume.</summary>
		/// <param name="wszVolumeName">Name of the volume.</param>
		/// <param name="snapshotId">ID of the shadow copy.</param>
		/// <param name="providerId">Provider ID of the shadow copy.</param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnBackOffIOOnVolume(string wszVolumeName, Guid snapshotId, Guid providerId);

		/// <summary>
		/// Called by the VSS infrastructure to enable writers on which the previous <c>OnBackOffIOOnVolume</c> event call was made to
		/// continue performing their normal I/O operations on the specified volume.
		/// </summary>
		/// <param name="wszVolumeName">Name of the volume.</param>
		/// <param name="snapshotId">ID of the shadow copy.</param>
		/// <param name="providerId">Provider ID of the shadow copy.</param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnContinueIOOnVolume(string wszVolumeName, Guid snapshotId, Guid providerId);

		/// <summary>Called by the VSS infrastructure when the VSS service shuts down.</summary>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnVSSShutdown();

		/// <summary>Called by the VSS infrastructure when the application starts up.</summary>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnVSSApplicationStartup();

		/// <summary>Called by the VSS infrastructure so that the writer can describe its components through the extended metadata.</summary>
		/// <param name="pMetadata">Extended metadata document that the writer fills in with the components it takes part with.</param>
		/// <returns><c>true</c> if the event was handled successfully; otherwise, <c>false</c>.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		bool OnIdentifyEx(IVssCreateWriterMetadataEx pMetadata);
	}
}
