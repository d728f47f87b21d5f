using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace ZENBERA.Revit.Geometry.LoopsBoolean
{
    /// <summary>
    /// Точка в полигоне
    /// </summary>
    internal class Node
    {
        /// <summary>
        /// Расстояние между точками при котором они считаются совпавшими
        /// </summary>
        const double epsilon = 0.0008534216666666667;
        /// <summary>
        /// This is the square of epsilon, passed so the distance check can compare squared lengths.
        /// </summary>
        const double epsilonSqrd = 7.283285411361112e-07;
        /// <summary>
        /// Признак пересечения
        /// </summary>
        public bool IsIntersection { get; set; }
        /// <summary>
        /// Точка
        /// </summary>
        public XYZ Point { get; private set; }
        /// <summary>
        /// Отрезок соединенный со следующим узлом
        /// </summary>
        public LoopSegment NextSegment { get; set; }
        /// <summary>
        /// Следующий узел
        /// </summary>
        public Node NextNode { get; set; }
        /// <summary>
        /// Предыдущий узел
        /// </summary>
        public Node PreviousNode { get; set; }
        /// <summary>
        /// The id is only used in ToString, to tell apart nodes that sit at the same point while
        /// debugging.
        /// </summary>
        private System.Guid id = System.Guid.NewGuid();
        /// <summary>
        /// Инициализирует экземпляр <see cref="Node"/> указанный точкой
        /// </summary>
        /// <param name="point">Точка</param>
        public Node(XYZ point)
        {
            Point = point;
        }
        /// <summary>
        /// Меняет расположение узла
        /// </summary>
        /// <param name="newLocation">Новое расположение</param>
        public void ChangeNodeLocation(XYZ newLocation)
        {
            Point = newLocation;
        }
        /// <summary>
        /// Вставляет новую точку после текущей
        /// </summary>
        /// <param name="newNode">Новая точка</param>
        public void InsertNodeAfter(Node newNode)
        {
            // The former next node is saved first because NextNode is overwritten before its back
            // link is fixed.
            var prevNextNode = NextNode;
            newNode.NextNode = prevNextNode;
            newNode.PreviousNode = this;

            NextNode = newNode;

            if (prevNextNode != null)
            {
                prevNextNode.PreviousNode = newNode;
            }
        }
        /// <summary>
        /// Проверяет, является ли пересечение другой точки одинаковым с текущим
        /// </summary>
        /// <param name="other">Точка для проверки</param>
        /// <returns>True, если пересечения одинаковые</returns>
        public bool IsSameIntersection(Node other)
        {
            if (!IsIntersection)
            {
                return false;
            }

            if (other == null || other.Point == null || !other.IsIntersection)
            {
                return false;
            }

            // Both nodes must be marked as intersections; a mere close position is not enough.
            return Point.IsTooClose(other.Point, epsilon, epsilonSqrd);
        }
        /// <summary>
        /// Проверяет находится ли другая точка в том же расположении
        /// </summary>
        /// <param name="other">Точка для проверки</param>
        /// <returns>True, если точки находится в одном расположении</returns>
        public bool IsSameLocation(Node other, double tolerance = epsilon, double toleranceSqrd = epsilonSqrd)
        {
            if (other == null || other.Point == null)
            {
                return false;
            }

            // The tolerance arguments are passed on to the distance check.
            return Point.IsTooClose(other.Point, tolerance, toleranceSqrd);
        }
        /// <summary>
        /// Проверяет, находится ли точка в том же расположении
        /// </summary>
        /// <param name="point">Точка</param>
        /// <returns>True, если точки находится в одном расположении</returns>
        public bool IsSameLocation(XYZ point, double tolerance = epsilon, double toleranceSqrd = epsilonSqrd)
        {
            if (point is null)
            {
                return false;
            }

            return Point.IsTooClose(point, tolerance, toleranceSqrd);
        }
        /// <summary>
        /// Получает все предыдущие точки
        /// </summary>
        /// <returns>Коллекцию предыдущих точек</returns>
        public IEnumerable<Node> GetPreviuosNodes()
        {
            var previousNode = PreviousNode;

            // The walk stops at the start node for a closed ring or at a null link for an open
            // chain.
            while (previousNode != null && previousNode != this)
            {
                yield return previousNode;
                previousNode = previousNode.PreviousNode;
            }
        }
        /// <summary>
        /// Получает все следующие точки
        /// </summary>
        /// <returns>Коллекцию следующих точек</returns>
        public IEnumerable<Node> GetNextNodes()
        {
            var nextNode = NextNode;

            while (nextNode != null && nextNode != this)
            {
                yield return nextNode;
                nextNode = nextNode.NextNode;
            }
        }

        public override string ToString()
        {
            return $"{Point} | {id} | {IsIntersection}";
        }
    }
}
