/*
 * Carries only a grade's id, which is all the ongoing-grade lookup fills.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.School.Grades
{
    public class GradeDto : EntityDto<Guid>
    {
    }
}
