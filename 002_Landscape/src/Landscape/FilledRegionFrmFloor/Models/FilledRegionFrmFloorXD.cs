using ExtensibleStorageExtension.SimpleXData;
using System;
using System.Collections.Generic;
namespace Landscape.FilledRegionFrmFloor.Models;
/// <summary>
/// Fixed schema GUID ties this class to data already stored in Revit models; changing it orphans
/// existing entries. Every stored field is a nullable string, string list or bool, so unset values
/// stay null or false. GroupId alone gets a fresh GUID on each construction; when stored data is
/// read back, the stored value presumably replaces it, so a new object without loaded data never
/// shares a group.
/// </summary>
[Schema("39A736C3-0DD0-4FF2-A973-E99F2450C639", "FilledRegionFrmFloor")]
public class FilledRegionFrmFloorXD : ISimpleXData {
    /// <summary>
    /// Host Element 의 Revit Link Unique ID
    /// </summary>
    public string? HostRevitLinkUniqueId { get; set; }
    
    /// <summary>
    /// 적용한 Host Element 의 Unique ID
    /// </summary>
    public string? HostElementUniqueId { get; set; }

    /// <summary>
    /// Opening Element 의 Revit Link Unique ID
    /// </summary>
    public string? OpeningRevitLinkUniqueId { get; set; }

    /// <summary>
    /// 적용한 Opening Element 의 Unique ID 리스트
    /// </summary>
    public List<string>? OpeningElementUniqueIds { get; set; }
    
    /// <summary>
    /// Filled Region Type 의 Unique ID
    /// </summary>
    public string? FilledRegionTypeUniqueId { get; set; }
    
    /// <summary>
    /// 값을 가져온 Host Element 의 파라미터 이름
    /// </summary>
    public string? HostElementParameter { get; set; }
    
    /// <summary>
    /// 적용할 Filled Region 의 파라미터 이름
    /// </summary>
    public string? FilledRegionParameter { get; set; }
    
    /// <summary>
    /// 일치하지 않을때의 Filled Region Type 의 Unique ID
    /// </summary>
    public string? NotMatch_FilledRegionTypeUniqueId { get; set; }
    
    /// <summary>
    /// 생성 시켜줄 뷰의 Unique ID
    /// </summary>
    public string? ViewUniqueId { get; set; }
    
    /// <summary>
    /// Filled Region 이 생성되며 추가적으로 배경을 투명화 시킬지 결정
    /// </summary>
    public bool IsBackgroundTransparent { get; set; }
    
    /// <summary>
    /// Filled Region 이 생성되며 추가적으로 Material Color 를 칠할지 결정
    /// </summary>
    public bool IsFromMaterial { get; set; }
    
    /// <summary>
    /// 어느 그룹에서 작업했는지 확인
    /// </summary>
    public string GroupId { get; set; } = Guid.NewGuid().ToString();
}
