using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

/// <summary>
/// Running code in a transaction, finding elements by class, resolving references through links.
/// </summary>
internal static class DocumentExtensions
{
	/// <summary>
	/// Runs action in a new transaction that is rolled back unless useCommit: changes made only
	/// to read something back leave the model as it was.
	/// </summary>
	public static void NewTransaction(this Document document, string name, Action action) => document.NewTransaction(name, false, action);

	public static void NewTransaction(this Document document, string name, bool useCommit, Action action) => Run(document, name, useCommit, action);

	/// <summary>
	/// Runs action in a new transaction that is committed unless commit is false.
	/// </summary>
	public static void RunInTransaction(this Document document, string name, Action action) => document.RunInTransaction(name, true, action);

	public static void RunInTransaction(this Document document, string name, bool commit, Action action) => Run(document, name, commit, action);

	// Inside a caller's open transaction (or edit scope) a sub-transaction is used, since a second
	// transaction cannot start there. An exception rolls back and propagates.
	private static void Run(Document document, string name, bool commit, Action action)
	{
		if (document.IsModifiable)
		{
			using var subTransaction = new SubTransaction(document);
			subTransaction.Start();
			action();
			if (commit) subTransaction.Commit();
			else subTransaction.RollBack();
			return;
		}
		using var transaction = new Transaction(document, name);
		transaction.Start();
		action();
		if (commit) transaction.Commit();
		else transaction.RollBack();
	}

	public static IEnumerable<T> OfType<T>(this Document document) where T : Element
		=> new FilteredElementCollector(document).OfClass(typeof(T)).OfType<T>();

	/// <summary>
	/// A 3D view for ray casts at fine detail: the active one, else a new isometric view (so call
	/// it inside a transaction that is rolled back); null when the project has no 3D view type.
	/// </summary>
	public static View3D CreateView3D(this Document document)
	{
		var view = document.ActiveView as View3D;
		var type = document.OfType<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
		view ??= type == null ? null : View3D.CreateIsometric(document, type.Id);
		if (view != null && view.DetailLevel != ViewDetailLevel.Fine) view.DetailLevel = ViewDetailLevel.Fine;
		return view;
	}

	/// <summary>
	/// The referenced element; for a reference into a link, the element in the link document,
	/// with the link instance in linkInstance (else null).
	/// </summary>
	public static Element GetElementAndLinkInstance(this Document document, Reference reference, out RevitLinkInstance linkInstance)
	{
		var element = document.GetElement(reference);
		linkInstance = element as RevitLinkInstance;
		if (linkInstance == null || reference.LinkedElementId == null || reference.LinkedElementId == ElementId.InvalidElementId)
		{
			linkInstance = null;
			return element;
		}
		return linkInstance.GetLinkDocument()?.GetElement(reference.LinkedElementId);
	}

	/// <summary>
	/// Maps shared coordinates to internal ones.
	/// </summary>
	public static Transform GetSharedCoordinateTransform(this Document document) => document.ActiveProjectLocation.GetTotalTransform();

	/// <summary>
	/// The internal Z of an elevation read from the shared origin (isShared) or from the project
	/// base point.
	/// </summary>
	public static double GetInternalElevation(this Document document, double elevation, bool isShared)
		=> elevation + BaseElevation(document, isShared);

	/// <summary>
	/// The elevation, from the shared origin (isShared) or from the project base point, of an
	/// internal Z.
	/// </summary>
	public static double GetActualElevation(this Document document, double internalElevation, bool isShared)
		=> internalElevation - BaseElevation(document, isShared);

	private static double BaseElevation(Document document, bool isShared)
		=> isShared ? document.GetSharedCoordinateTransform().Origin.Z : BasePoint.GetProjectBasePoint(document)?.Position.Z ?? 0;
}
