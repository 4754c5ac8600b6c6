// 测试项目直接测内部规则（DetectionRecipes、LotGate 等）。
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BeldeDor.Tests")]
